using System;

namespace forever.Networking.CrazyTypes
{
    /// <summary>
    /// A console command with two arguments: its id, help text, usage line and what it runs.
    /// </summary>
    public class ConsoleCommand<T1, T2>
    {
        private readonly Action<T1, T2> command;

        public ConsoleCommand(string id, string description, string format, Action<T1, T2> command)
        {
            Id = id;
            Description = description;
            Format = format;
            this.command = command;
        }

        public string Id { get; }

        public string Description { get; }

        public string Format { get; }

        public void Invoke(T1 value1, T2 value2) => command(value1, value2);
    }
}

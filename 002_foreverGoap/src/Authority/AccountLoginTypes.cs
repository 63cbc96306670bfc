/*
 * Data carriers for a login: an attempt brings credentials, device identity, a selection token and
 * the requested character action, and an outcome carries what AccountLoginService builds. Every
 * string defaults to empty, which the service reads as absent.
 */
using System;
using forever.RuntimeSupport;

namespace forever.Goap.Authority
{
    public sealed class AccountLoginAttempt {
        public bool Remember { get; set; }
        public string CharacterAction { get; set; } = "";
        public string CharacterId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public CharacterAppearance Appearance { get; set; } = new CharacterAppearance();
        public string SelectionToken { get; set; } = "";
        public string SessionContext { get; set; } = "";
        public string Name { get; set; } = "";
        public string Password { get; set; } = "";
        public string DevicePublicKey { get; set; } = "";
        public string DeviceKeyId { get; set; } = "";
    }

    /// <summary>
    /// A failure has Ok false and a Reason code. Ok with SelectionRequired means authentication
    /// passed but a character must still be chosen, and Reason then explains a rejected action.
    /// </summary>
    public sealed class AccountLoginOutcome {
        public bool SelectionRequired { get; set; }
        public int CharacterLimit { get; set; }
        public bool Ok { get; set; }
        public bool Registered { get; set; }
        public bool Remembered { get; set; }
        public bool IsBot { get; set; }
        /// <summary>
        /// Sets only Reason; everything else keeps its default, so Ok is false.
        /// </summary>
        public static AccountLoginOutcome Fail(string reason) =>
            new AccountLoginOutcome { Reason = reason };
        public string SelectionToken { get; set; } = "";
        public CharacterSummary[] Characters { get; set; } = Array.Empty<CharacterSummary>();
        public string CharacterId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public CharacterAppearance Appearance { get; set; } = new CharacterAppearance();
        public string Reason { get; set; } = "";
        public string Name { get; set; } = "";
    }
}

// The files of this part alias forever.Codec.Wire (using Wire = ...) without using it; the
// namespace is declared here so the aliases resolve.
namespace forever.Codec.Wire { }

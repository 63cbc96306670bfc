/*
 * Exception whose message and ReasonKey hold the same key string; the public constructor leaves
 * IsIncompatible false, and only the Incompatible factory sets it true.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
namespace forever.LiveState;
public sealed class FrameFormatException : Exception {
    public FrameFormatException(string reasonKey) : this(reasonKey, false) {}
    private FrameFormatException(string reasonKey, bool incompatible) : base(reasonKey) {
        ReasonKey = reasonKey; IsIncompatible = incompatible;
    }
    public static FrameFormatException Incompatible(string reasonKey) => new FrameFormatException(reasonKey, true);
    public string ReasonKey { get; }
    public bool IsIncompatible { get; }
}

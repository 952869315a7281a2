/*
 * MimePart holds one parsed MIME part as a tree node: its headers, media type with parameters,
 * disposition, file name, raw body bytes and child parts. Header finds the first header by
 * case-insensitive name, IsAttachment classifies the part, and Text decodes the body through
 * Mail.Decode using the part's charset parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ForensicOffline.Core;

/// <summary>One part of a MIME message, holding its children when it is a multipart container</summary>
public sealed class MimePart
{
    public List<(string Name, string Value)> Headers { get; } = [];
    public string MediaType = "text/plain";
    public Dictionary<string, string> Params { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string Disposition = "";
    public string? FileName;
    /// <summary>The body bytes of the part</summary>
    public byte[] Body = [];
    public List<MimePart> Children { get; } = [];

    /// <summary>
    /// This returns null when no header matches, since the default tuple's Value is null.
    /// </summary>
    public string? Header(string name) => Headers.FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
    public bool IsMultipart => MediaType.StartsWith("multipart/", StringComparison.Ordinal);
    /// <summary>Marked as an attachment, or a named part that is not text</summary>
    public bool IsAttachment => Disposition == "attachment" || (FileName is not null && !MediaType.StartsWith("text/", StringComparison.Ordinal));

    /// <summary>The body as text, decoded with its character set</summary>
    public string Text() => Mail.Decode(Body, Params.GetValueOrDefault("charset"));
}

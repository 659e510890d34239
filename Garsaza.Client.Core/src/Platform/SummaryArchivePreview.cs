/*
 * Immutable records describing an archive preview, which is a list of file-and-hash entries plus
 * one hash for the whole set.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garsaza.Client.Core.Platform;

public sealed record SummaryArchiveItem(string File, string Hash);

/// <summary>
/// Record equality compares the Items array by reference, not element by element.
/// </summary>
public sealed record SummaryArchivePreview(
	SummaryArchiveItem[] Items,
	string Hash);

/*
 * Immutable record describing one chipset driver offer: version, optional release date, size in
 * bytes, download and page URLs.
 */
using System;

namespace Sentinel.Core.Drivers;

public sealed record AmdChipsetOffer(
    string Version, DateTime? ReleaseDate, long SizeBytes, string DownloadUrl, string PageUrl);

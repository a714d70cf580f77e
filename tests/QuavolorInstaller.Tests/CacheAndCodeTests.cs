/*
 * Pins which cached file names the expiry sweep may delete, and which error code string Entry.Code
 * derives from each kind of exception.
 */
using System;
using System.ComponentModel;
using System.IO;
using Xunit;

public class CacheAndCodeTests
{
    /// <summary>
    /// Eligible here are a lowercase-hash .partial download and two rejected- forms; an
    /// uppercase-hash .zip, an .exe and the download-last-open name are kept.
    /// </summary>
    [Theory]
    [InlineData("96bbe5569ca94c56e46a637f7904a951ce6b6c3ff846cc255bead38d78d90794.partial", true)]
    [InlineData("rejected-4f6d2c0a8b5e4d2f9a1c3e5b7d9f1a2c", true)]
    [InlineData("rejected-archive-4f6d2c0a-8b5e-4d2f-9a1c-3e5b7d9f1a2c", true)]
    [InlineData("96BBE5569CA94C56E46A637F7904A951CE6B6C3FF846CC255BEAD38D78D90794.zip", false)]
    [InlineData("96bbe5569ca94c56e46a637f7904a951ce6b6c3ff846cc255bead38d78d90794.exe", false)]
    [InlineData("download-last-open", false)]
    public void SweepsOnlyDownloadsAndRejects(string name, bool eligible)
    {
        Assert.Equal(eligible, InstallerCacheExpiry.Eligible(name));
    }

    [Fact]
    public void NamesEachFailure()
    {
        Assert.Equal("DISK_SPACE", Entry.Code(new Failure("DISK_SPACE")));
        Assert.Equal("SECURITY_BLOCKED", Entry.Code(new Win32Exception(225)));
        Assert.Equal("SECURITY_BLOCKED", Entry.Code(new IOException("blocked", unchecked((int)0x800700E2))));
        Assert.Equal("CANCELLED", Entry.Code(new OperationCanceledException()));
        // An exception with no mapping of its own falls back to its type name.
        Assert.Equal("InvalidDataException", Entry.Code(new InvalidDataException()));
    }
}

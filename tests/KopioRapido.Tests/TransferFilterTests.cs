/*
 * Checks TransferFilter.ShouldInclude, which takes a relative path, a file name and a size,
 * against glob, size, extension and junk rules set directly on the filter.
 */
using KopioRapido.Core.Models;
using Xunit;

namespace KopioRapido.Tests;

public class TransferFilterTests
{
    [Fact]
    public void GlobsIncludeAtAnyDepthAndExclusionWins()
    {
        var filter = new TransferFilter { IncludePatterns = new[] { "**/*.cs", "*.txt" }, ExcludePatterns = new[] { "obj/**" } };
        Assert.True(filter.ShouldInclude("src/app/Program.cs", "Program.cs", 10));
        Assert.True(filter.ShouldInclude("notes/a.txt", "a.txt", 10));
        Assert.False(filter.ShouldInclude("obj/Gen.cs", "Gen.cs", 10));
        Assert.False(filter.ShouldInclude("img/a.png", "a.png", 10));
        Assert.True(filter.ShouldInclude("objects/Gen.cs", "Gen.cs", 10));

        var scoped = new TransferFilter { IncludePatterns = new[] { "src/**/*.cs" } };
        Assert.True(scoped.ShouldInclude("src/app/Program.cs", "Program.cs", 10));
        Assert.False(scoped.ShouldInclude("lib/Util.cs", "Util.cs", 10));
    }

    [Fact]
    public void SizeBoundsAreInclusiveAndExtensionsAreNormalised()
    {
        // Extensions are trimmed, matched case-insensitively and taken with or without a dot, with
        // empty entries ignored; both size bounds are inclusive, so 10 and 100 pass while 9 and
        // 101 fail, and README, lacking an extension, fails.
        var filter = new TransferFilter { MinSizeBytes = 10, MaxSizeBytes = 100, Extensions = " TXT, .pdf ," };
        Assert.True(filter.ShouldInclude("a.txt", "a.txt", 10));
        Assert.True(filter.ShouldInclude("b.PDF", "b.PDF", 100));
        Assert.False(filter.ShouldInclude("c.txt", "c.txt", 9));
        Assert.False(filter.ShouldInclude("d.txt", "d.txt", 101));
        Assert.False(filter.ShouldInclude("e.doc", "e.doc", 50));
        Assert.False(filter.ShouldInclude("README", "README", 50));
    }

    [Fact]
    public void JunkIsSkippedByDefaultOnly()
    {
        // A default filter is not counted as effective, yet it still drops junk names,
        // case-insensitively, and ._ files; turning junk skipping off makes IsEffective true.
        var filter = new TransferFilter();
        Assert.False(filter.IsEffective());
        Assert.False(filter.ShouldInclude("THUMBS.DB", "THUMBS.DB", 1));
        Assert.False(filter.ShouldInclude("d/._photo.jpg", "._photo.jpg", 1));
        Assert.True(filter.ShouldInclude("photo.jpg", "photo.jpg", 1));

        filter.SkipJunkFiles = false;
        Assert.True(filter.IsEffective());
        Assert.True(filter.ShouldInclude(".DS_Store", ".DS_Store", 1));
    }
}

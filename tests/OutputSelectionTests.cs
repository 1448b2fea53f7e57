/*
 * Checks that SameIdentity matches on kind and Id only, so a device whose display name changes
 * still counts as the same output.
 */
using GuitarVideoBuilder2.Configuration;

namespace GuitarVideoBuilder2.Tests;

public class OutputSelectionTests
{
    [Fact]
    public void SameIdentity_ComparesKindAndIdButNotDisplayName()
    {
        var speakers = new OutputSelection(OutputKind.WasapiShared, "{0.0.0.00000000}.{a}", "Speakers");

        Assert.True(speakers.SameIdentity(speakers with { DisplayName = "Lautsprecher" }));
        Assert.False(speakers.SameIdentity(speakers with { Kind = OutputKind.WasapiExclusive }));
        // The Id comparison is case-sensitive: {a} and {A} differ.
        Assert.False(speakers.SameIdentity(speakers with { Id = "{0.0.0.00000000}.{A}" }));
        Assert.False(speakers.SameIdentity(speakers with { Id = null }));
    }
}

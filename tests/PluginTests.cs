/*
 * Checks that starting registers the plugin as the single instance, applies exactly 71 patches and
 * logs no error.
 */
using Territory;
using Xunit;

namespace Tests;

public class PluginTests
{
    [Fact]
    public void LoadsWithEveryPatchAndNoError()
    {
        Host.Start();
        Assert.Same(Host.Plugin, TerritoryPlugin.Instance);
        Assert.Equal(71, HarmonyLib.Harmony.GetAllPatchedMethods().Count());
        Assert.DoesNotContain("[Error", Host.Log.ToString());
    }
}

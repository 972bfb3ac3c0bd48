/*
 * Exercises the preferences store end to end: a generated API key must read back unchanged after
 * an unrelated update, and fields never set keep their defaults.
 */
using Daltedor.Revit.Services;

namespace Daltedor.Revit.Tests;

public class PreferencesTests
{
    [Fact]
    public void KeyIsMadeOnceKeptOnDiskAndClearingItUnlinks()
    {
        var key = PreferencesManager.GenerateAndStoreApiKey();
        PreferencesManager.Update(p => p with { LastExportKind = ExportKind.Model3d, Last3dExportScope = ExportScope.Selected });

        Assert.Equal(key, PreferencesManager.GetApiKey());
        Assert.Equal((ExportKind.Model3d, ExportScope.Selected, 85), (PreferencesManager.Read().LastExportKind, PreferencesManager.Read().Last3dExportScope, PreferencesManager.Read().WebpQuality));
        // Emptying UserUniqueId is what counts as unlinking here, so GetApiKey must then return
        // null.
        PreferencesManager.Update(p => p with { UserUniqueId = string.Empty });
        Assert.Null(PreferencesManager.GetApiKey());
    }
}

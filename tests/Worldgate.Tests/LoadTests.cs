/*
 * Checks that starting the world loads the plug-in: it logs that all patches applied, binds the
 * three settings from the .cfg file (clamping an out-of-range value and writing a missing default
 * back to the file), and adds Menu, Preview, Dive and ArrivalLock to the plug-in's game object.
 */
using Worldgate;
using Xunit;

namespace Worldgate.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadBindsSettingsPatchesAndAddsComponents()
        {
            World.Start();
            Assert.Contains("Portal Network " + Plugin.Version + ": all patches applied", World.Log.ToString());
            Assert.Equal(0.3f, Plugin.SoundVolume.Value);   // read from the .cfg
            Assert.Equal(2f, Plugin.UiSpeed.Value);         // 9 clamped to the range's top
            Assert.Equal(8f, Plugin.OpenRange.Value);       // absent, so the default was written
            Assert.Contains("OpenRange = 8", System.IO.File.ReadAllText(
                System.IO.Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg")));
            var go = World.Plugin.gameObject;
            Assert.NotNull(go.GetComponent<Menu>());
            Assert.NotNull(go.GetComponent<Preview>());
            Assert.NotNull(go.GetComponent<Dive>());
            Assert.NotNull(go.GetComponent<ArrivalLock>());
        }
    }
}

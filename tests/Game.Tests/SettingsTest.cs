/*
 * Writes settings to a PlayerPrefs.json in a temporary persistent-data folder and reads them back
 * after pointing the engine at other folders. It also sends one server settings change through the
 * JSON message writer and reader and applies it to a fresh GameSettings. The first test puts the
 * engine paths back in its finally block, so later tests see the folders they started with.
 */
using System.Collections.Generic;
using System.IO;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using Xunit;
using EAudio = BrisaTec.Ccg.SettingsController.EAudio;

namespace Game.Tests
{
    // The player's local settings, kept through SettingsController in PlayerPrefs on disk, and the game
    // settings changes the server sends, applied by the client's settings handle.
    public class SettingsTest
    {
        [Fact]
        public void SettingsAreThereAfterAReloadFromDisk()
        {
            // The engine paths are saved before anything changes so the finally block can put them
            // back even if an assertion fails.
            string dataPath = Application.dataPath, persistentPath = Application.persistentDataPath;
            string dir = Path.Combine(Path.GetTempPath(), "SettingsTest-" + Path.GetRandomFileName());
            string other = dir + "-other";
            // Only a SettingsController that this test created is destroyed at the end; one that
            // already existed is left to its owner.
            bool existed = GlobalSingleton<SettingsController>.IsInstantiated;
            EngineHost.SetPaths(null, dir);
            try
            {
                SettingsController settings = GlobalSingleton<SettingsController>.GetOrCreateInstance();
                settings.Init();
                settings.SetVolume(EAudio.Master, 0.5f);
                // Music is set above 1 on purpose: it reads back as 1 after the reload, so the
                // stored volume is capped at 1.
                settings.SetVolume(EAudio.Music, 1.5f);
                settings.SetMute(EAudio.Effects, true);
                settings.EditorShowVariants = true;
                settings.HistogramVisible = false;
                settings.Save();
                Assert.True(File.Exists(Path.Combine(dir, "PlayerPrefs.json")));

                // Another folder has none of them: the values come from the file.
                EngineHost.SetPaths(null, other);
                // Init reads the current persistent folder again, and the empty folder gives
                // defaults (music 1, variants off). That rules out values surviving only in
                // memory.
                settings.Init();
                Assert.Equal(1f, settings.GetVolume(EAudio.Music, false));
                Assert.False(settings.EditorShowVariants);

                EngineHost.SetPaths(null, dir);
                settings.Init();
                Assert.Equal(0.5f, settings.GetVolume(EAudio.Master, false));
                Assert.Equal(1f, settings.GetVolume(EAudio.Music, false));
                // With true, music 1 under master 0.5 reads 0.5, and the muted effects channel
                // reads 0.
                Assert.Equal(0.5f, settings.GetVolume(EAudio.Music, true));
                Assert.True(settings.GetMute(EAudio.Effects));
                Assert.Equal(0f, settings.GetVolume(EAudio.Effects, true));
                Assert.True(settings.EditorShowVariants);
                Assert.False(settings.HistogramVisible);

                if (!existed)
                    Object.DestroyImmediate(settings.gameObject);
            }
            finally
            {
                EngineHost.SetPaths(dataPath, persistentPath);
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
                if (Directory.Exists(other))
                    Directory.Delete(other, true);
            }
        }

        // A server change (GameSettingsChangedMessage, as the client reads it) to a field inside a struct
        // setting, here the ticks of a TimeSpan, is kept on the client's GameSettings.
        [Fact]
        public void ServerChangeInsideAStructSettingIsKept()
        {
            var handle = new GameSettingsHandleSimple(XDebug.LogInstance) { GameSettings = new GameSettings() };
            // The change names the private ticks field inside the TimeSpan and carries its old and
            // new tick counts.
            var change = SettingChanged.Set("DisconnectedGracePeriod._ticks", handle.GameSettings.DisconnectedGracePeriod.Ticks, System.TimeSpan.FromSeconds(45).Ticks);
            NetMessage read;
            // The message goes through Json.Write and Json.Parse with the message flags, so the
            // handle gets the change as it arrives over the wire.
            Assert.True(Json.Parse(Json.Write<NetMessage>(new GameSettingsChangedMessage(1, new List<SettingChanged> { change }), Json.MessageFlags), out read, Json.MessageReadFlags));
            handle.ApplyChanges(Assert.IsType<GameSettingsChangedMessage>(read).SettingChanged);
            Assert.Equal(System.TimeSpan.FromSeconds(45), handle.GameSettings.DisconnectedGracePeriod);
        }
    }
}

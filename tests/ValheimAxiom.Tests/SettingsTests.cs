/*
 * Checks that rebinding a Studio shortcut writes it to the config text, and that a later start
 * reads it back. After that start, holding Ctrl, Shift and the new key counts as the shortcut
 * being down.
 */
using UnityEngine;
using ValheimAxiom.UI.Studio;
using Xunit;

namespace ValheimAxiom.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ARebindIsSavedAndReadBackOnTheNextStart()
        {
            Game.Start();
            StudioShortcutBindings.SetBinding("Copy", KeyCode.K, true, false, true);
            Assert.Contains("Copy = K", Game.ConfigText);

            // A start that never opens the Studio keeps the entries it doesn't bind.
            Game.Start(nextStart: true);
            Assert.Contains("Copy = K", Game.ConfigText);
            Assert.Equal(KeyCode.K, StudioShortcutBindings.GetKey("Copy"));
            Host.KeyDown(KeyCode.LeftControl);
            Host.KeyDown(KeyCode.LeftShift);
            Host.KeyDown(KeyCode.K);
            Game.Frames(1);
            Assert.True(StudioShortcutBindings.IsShortcutDown("Copy"));
        }
    }
}

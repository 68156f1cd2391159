using UnityEngine;
using UnityEngine.UI;
using ValheimAxiom.UI.Studio;
using Xunit;

namespace ValheimAxiom.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SwitchingTheLanguageRetranslatesLabelsAndIsSaved()
        {
            Game.Start();
            Text label = new GameObject("Label").AddComponent<Text>();
            StudioLanguage.Register(label);
            StudioLanguage.Set("Deutsch");
            label.text = "Löschen";
            Assert.Equal("Löschen", label.text);

            StudioLanguage.Set("English");
            Assert.Equal("Delete", label.text);
            Assert.Contains("Language = English", Game.ConfigText);

            StudioLanguage.Set("Deutsch");
            Assert.Equal("Löschen", label.text);
            Assert.Contains("Language = Deutsch", Game.ConfigText);
        }

        [Fact]
        public void ARebindIsSavedAndReadBackOnTheNextStart()
        {
            Game.Start();
            StudioShortcutBindings.SetBinding("Copy", KeyCode.K, true, false, true);
            Assert.Contains("Copy = K", Game.ConfigText);

            Game.Start(nextStart: true);
            Assert.Equal(KeyCode.K, StudioShortcutBindings.GetKey("Copy"));
            Host.KeyDown(KeyCode.LeftControl);
            Host.KeyDown(KeyCode.LeftShift);
            Host.KeyDown(KeyCode.K);
            Game.Frames(1);
            Assert.True(StudioShortcutBindings.IsShortcutDown("Copy"));
        }
    }
}

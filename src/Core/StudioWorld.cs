using ValheimAxiom.Studio.Selection;

namespace ValheimAxiom.Core
{
    /// <summary>
    /// The editor's fixed time of day and weather. StudioSelectionHover applies them through the
    /// game's console commands (tod, env, resetenv), and they are reported as it applied them, so
    /// a time or weather whose command failed reports none.
    /// </summary>
    public static class StudioWorldEnvironment
    {
        private static string _weather = "Auto";

        /// <summary>
        /// The weather mode label: Auto, Klar, Nebel or Regen. Auto forces nothing.
        /// </summary>
        public static string Weather
        {
            get { return StudioSelectionHover._editorForcedWeatherActive ? _weather : "Auto"; }
        }

        public static bool TryGetTime(out float dayFraction)
        {
            dayFraction = StudioSelectionHover._lastAppliedEditorDayFraction;
            return StudioSelectionHover._editorForcedTimeActive;
        }

        /// <summary>
        /// Turning the fixed time off hands the time back to the game's clock.
        /// </summary>
        public static void SetTime(bool enabled, float dayFraction)
        {
            if (enabled)
            {
                StudioSelectionHover.ForceEditorTimeOfDay(dayFraction);
            }
            else
            {
                StudioSelectionHover.ClearEditorForcedTimeOfDay();
            }
        }

        public static void SetWeather(string mode)
        {
            _weather = string.IsNullOrEmpty(mode) ? "Auto" : mode;
            string environmentName = StudioSelectionHover.GetEditorEnvironmentNameForWeather(_weather);
            if (string.IsNullOrEmpty(environmentName))
            {
                StudioSelectionHover.ClearEditorForcedEnvironment();
            }
            else
            {
                StudioSelectionHover.ForceEditorEnvironment(environmentName);
            }
        }
    }

    /// <summary>
    /// Writes a moved object's transform into its ZDO, so the world save and other clients see
    /// the new place. Ownership is claimed first, because writes to a ZDO this client does not own
    /// are not kept.
    /// </summary>
    public static class StudioWorldSync
    {
        public static bool Publish(ZNetView view)
        {
            if (view == null || !view.IsValid())
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }

            zdo.SetPosition(view.transform.position);
            zdo.SetRotation(view.transform.rotation);
            return true;
        }
    }
}

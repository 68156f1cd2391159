using UnityEngine;
using ValheimAxiom.Studio.Selection;

namespace ValheimAxiom.Core
{
    /// <summary>
    /// The editor's fixed time of day and weather, set on the game's EnvMan. The time is read back
    /// from the world, so a world without a fixed time reports none.
    /// </summary>
    public static class StudioWorldEnvironment
    {
        private static string _weather = "Auto";

        /// <summary>
        /// The weather mode label: Auto, Klar, Nebel or Regen. Auto forces nothing.
        /// </summary>
        public static string Weather
        {
            get { return _weather; }
        }

        public static bool TryGetTime(out float dayFraction)
        {
            EnvMan env = EnvMan.instance;
            dayFraction = env != null ? env.m_debugTime : 0f;
            return env != null && env.m_debugTimeOfDay;
        }

        /// <summary>
        /// The fraction is wrapped into [0,1), so 1.25 becomes 0.25. Turning the fixed time off
        /// hands the time back to the game's clock.
        /// </summary>
        public static void SetTime(bool enabled, float dayFraction)
        {
            EnvMan env = EnvMan.instance;
            if (env == null)
            {
                return;
            }

            env.m_debugTime = Mathf.Repeat(dayFraction, 1f);
            env.m_debugTimeOfDay = enabled;
        }

        public static void SetWeather(string mode)
        {
            _weather = string.IsNullOrEmpty(mode) ? "Auto" : mode;
            EnvMan env = EnvMan.instance;
            if (env != null)
            {
                env.m_debugEnv = StudioSelectionHover.GetEditorEnvironmentNameForWeather(_weather);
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

/*
 * Reports whether Windows has client-area animation switched off, and reuses the answer for five
 * seconds of real time, so the system is asked at most once in that span.
 */
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityObj = UnityEngine.Object;
using UnityTime = UnityEngine.Time;

namespace Worldgate
{
    /// Whether the system has movement turned off - asked of it once in a while, not each frame.
    internal static class Motion
    {
        private static bool reduced;
        /// <summary>
        /// Starting at -100 makes the first read ask the system.
        /// </summary>
        private static float checkedAt = -100f;
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        private static extern bool SystemParametersInfo(uint action, uint param, out bool value, uint winIni);
        private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;

        public static bool Reduced
        {
            get
            {
                if (UnityTime.realtimeSinceStartup - checkedAt < 5f) { return reduced; }
                checkedAt = UnityTime.realtimeSinceStartup;
                // Reduced only when the call succeeds and reports animation off. A failed call, or
                // a platform where user32 cannot load, counts as not reduced.
                try { reduced = SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, out bool on, 0) && !on; }
                catch (System.Exception) { reduced = false; }
                return reduced;
            }
        }
    }
}

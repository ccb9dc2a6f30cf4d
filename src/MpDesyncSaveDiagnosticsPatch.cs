/*
 * Logs a start entry before SaveableDesyncInfo.Save runs, and an entry carrying the exception if
 * it throws. The exception is returned, so it still propagates.
 */
using System;

namespace Light.MultiplayerCompatibilityFixPack
{
    public static class MpDesyncSaveDiagnosticsPatch
    {
        public static void Prefix(object __instance)
        {
            Diagnostics.LogDesyncSave("start", __instance, null);
        }

        public static Exception Finalizer(object __instance, Exception __exception)
        {
            if (__exception != null)
            {
                Diagnostics.LogDesyncSave("exception", __instance, __exception);
            }
            return __exception;
        }
    }
}

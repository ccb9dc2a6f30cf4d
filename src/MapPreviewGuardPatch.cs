/*
 * Skips each patched preview method whenever ShouldBlockMapPreview is true, recording the method's
 * full name and its managed thread ID. Returning false means the original does not run on that
 * call.
 */
using System.Reflection;
using System.Threading;

namespace Light.MultiplayerCompatibilityFixPack
{
    public static class MapPreviewGuardPatch
    {
        public static bool Prefix(MethodBase __originalMethod)
        {
            if (!MpState.ShouldBlockMapPreview())
            {
                return true;
            }

            var name = __originalMethod == null ? "unknown" : __originalMethod.DeclaringType.FullName + "." + __originalMethod.Name;
            Diagnostics.RecordLimited(
                "map-preview-generation-disabled",
                12,
                "Blocked Map Preview generation thread during active multiplayer-compatible game.",
                name + " thread=" + Thread.CurrentThread.ManagedThreadId);
            return false;
        }
    }
}

using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace MiSideMultiplayer.Runtime.Menu
{
    // Loads the embedded warning.png as a Sprite the first time it's needed.
    // Cached after the first call. Returns null if anything goes wrong
    // (missing resource, decoder failure) so the caller can fall back to a
    // text-only window without blowing up.
    internal static class ErrorWindowIcon
    {
        /// <summary>
        /// This must match the assembly's manifest resource name exactly, since the lookup is
        /// case-sensitive.
        /// </summary>
        private const string ResourceName = "MiSideMultiplayer.Runtime.UI.warning.png";
        private static Sprite _sprite;
        private static bool _attempted;

        public static Sprite Load()
        {
            // Only one load attempt is made; afterwards the cached sprite (or
            // null if that attempt failed) is returned immediately.
            if (_attempted)
            {
                return _sprite;
            }
            // Set before loading, so a failure is cached as null and never retried.
            _attempted = true;

            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (s == null)
                    {
                        DiagnosticLog.Warning("ErrorWindowIcon: embedded resource '" + ResourceName + "' not found. Check the EmbeddedResource entry in the .csproj.");
                        return null;
                    }
                    // The buffer is sized from the stream length. Read can return fewer bytes than
                    // asked, so the loop runs until the buffer is full or the stream ends.
                    byte[] bytes = new byte[s.Length];
                    int offset = 0;
                    while (offset < bytes.Length)
                    {
                        int read = s.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0)
                        {
                            break;
                        }
                        offset += read;
                    }

                    // Decode through ImageConversion, which takes an
                    // Il2CppStructArray<byte> on the IL2CPP runtime.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    bool loaded = false;
                    try
                    {
                        // LoadImage replaces the 2x2 placeholder size with the decoded image's
                        // size, so the rect below uses the real dimensions.
                        loaded = ImageConversion.LoadImage(tex, (Il2CppStructArray<byte>)bytes);
                    }
                    catch (Exception loadEx)
                    {
                        DiagnosticLog.Warning("ErrorWindowIcon: ImageConversion.LoadImage failed: " + loadEx.Message);
                        return null;
                    }
                    if (!loaded)
                    {
                        DiagnosticLog.Warning("ErrorWindowIcon: failed to decode embedded warning.png.");
                        return null;
                    }

                    // The pivot is the centre, and the rect covers the whole decoded texture.
                    _sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    return _sprite;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("ErrorWindowIcon: load failed: " + ex.Message);
                return null;
            }
        }
    }
}

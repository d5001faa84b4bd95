using System;
using NAudio.CoreAudioApi;
using Serilog;

namespace GarraRex.Orchestrator.Services
{
    /// <summary>Master volume of the default playback device (WASAPI endpoint volume).</summary>
    public static class SystemAudio
    {
        /// <summary>0-100, or -1 when there is no playback device.</summary>
        public static int GetMasterVolume()
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                return (int)Math.Round(device.AudioEndpointVolume.MasterVolumeLevelScalar * 100);
            }
            catch { return -1; }
        }

        public static bool SetMasterVolume(int level)
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                device.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(level, 0, 100) / 100f;
                Log.Information("System volume set to {Level}%", Math.Clamp(level, 0, 100));
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("SetMasterVolume failed: {Msg}", ex.Message);
                return false;
            }
        }
    }
}

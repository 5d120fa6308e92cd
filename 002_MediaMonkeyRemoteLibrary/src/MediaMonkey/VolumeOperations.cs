/*
 * Reads and writes the Windows system volume through a VistaVolume control and passes
 * MediaMonkey's own volume through to the Controller. The constructor probes the control once, and
 * any failure there is only logged.
 */
using System;
using MediaMonkey_Remote_Library.Windows.Volume;
using NLog;

namespace MediaMonkey_Remote_Library.MediaMonkey
{
    public class VolumeOperations
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Null only when creating the control failed; a control that fails the probe is still
        /// kept.
        /// </summary>
        private readonly IVolume _mv;
        private readonly Controller _controller;

        public int SystemVolume
        {
            get
            {
                try
                {
                    if (_mv == null)
                        return 0;

                    // Muted output reads as 0; a missing control or a read error also gives 0.
                    return _mv.Mute ? 0 : _mv.Volume;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Volume GET error");
                    return 0;
                }
            }
            set => _mv.Volume = value;
        }

        public int MediaMonkeyVolume
        {
            get => _controller.MediaMonkeyVolume;
            set => _controller.MediaMonkeyVolume = value;
        }

        public VolumeOperations(Controller c)
        {
            _controller = c;
            try
            {
                // Probes write access by nudging the volume by one step and reading it back; an
                // unchanged or zero result means the control cannot be changed. For example 40 is
                // written as 39 and must read back as 39, then 40 is written back.
                _mv = new VistaVolume();
                var v = _mv.Volume;
                if (v > 1)
                {
                    _mv.Volume = v - 1;
                    if (v == _mv.Volume || _mv.Volume == 0)
                        throw new Exception("Could not change the volume.");
                }
                else if (v == 0 || v == 1)
                {
                    _mv.Volume = v + 1;
                    if (v == _mv.Volume || _mv.Volume == 0)
                        throw new Exception("Could not change the volume.");
                }
                else if (v < 0)
                    throw new Exception("Could not read the volume.");
                // Restores the level read at the start; this line is not reached when a check
                // above throws.
                _mv.Volume = v;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error initializing Vista/7 volume controller. NOT trying 8.");
            }
        }
    }
}

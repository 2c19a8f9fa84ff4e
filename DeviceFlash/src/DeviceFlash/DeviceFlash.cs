/*
 * Runs a firmware update of one ECIP target over a priority connection. It enables bootloader
 * mode, polls until a transfer can be opened, erases flash, sends the image in chunks sized by the
 * device, then starts the new program with the image length and checksum. Afterwards it waits and
 * polls until the bootloader stops answering. StartFlash runs the whole sequence on the calling
 * thread and keeps progress in fields that CurrentChunk, TotalChunk, Status, Busy and Success
 * expose. The stop flag set by AbortFlash is read only between steps and after each chunk, so an
 * abort takes effect at the next check rather than mid-call.
 */
using System;
using System.Threading;
using ECIP.IncendiaProtocol;
using Utilities;
using System.IO;
using System.Diagnostics;

namespace DeviceFlash
{
    public class DeviceFlash
    {
        ECIP.Target iTarget = null;
        byte[] dataToFlash = null;
        EventLogger eventLogger;
        /// <summary>
        /// Set only by AbortFlash and read by StartFlash at its checkpoints; nothing shown sets it
        /// back to false.
        /// </summary>
        bool stopFlash = false;
        bool flashing = false;
        /// <summary>
        /// Counts chunks whose FlashXfer has succeeded, so CurrentChunk against TotalChunk gives
        /// progress; with 4 chunks and 3 sent it reads 3 of 4.
        /// </summary>
        int currentChunk = 0;
        int totalChunks = 0;
        /// <summary>
        /// Takes "Success", "Erasing", "Writing", "Failed" or "Waiting for Reboot" as StartFlash
        /// moves through its steps.
        /// </summary>
        string status = string.Empty;
        bool success = false;
        /// <summary>
        /// In seconds; StartFlash multiplies it by 1000 for Thread.Sleep, so the default of 0 means
        /// no pause before probing for the application.
        /// </summary>
        int waitForRebootTime = 0;
        int lastReflashPercent;

        public int CurrentChunk
        {
            get { return currentChunk; }
        }

        public int TotalChunk
        {
            get { return totalChunks; }
        }

        public string Status
        {
            get { return status; }
        }

        /// <summary>
        /// True from the start of StartFlash until after the connection is closed.
        /// </summary>
        public bool Busy
        {
            get
            {
                return flashing;
            }
        }

        public bool Success
        {
            get
            {
                return success;
            }
        }

        /// <summary>
        /// Forwards to the logger created in the constructor, so it changes which
        /// ThresholdInformation and ThresholdNotice calls are recorded.
        /// </summary>
        public LogEventThresholdType LogEventThresholdType
        {
            get
            {
                return eventLogger.LogEventThreshold;
            }
            set
            {
                eventLogger.LogEventThreshold = value;
            }
        }

        public int WaitForRebootTime
        {
            get
            {
                return waitForRebootTime;
            }
            set
            {
                waitForRebootTime = value;
            }
        }

        public void AbortFlash()
        {
            stopFlash = true;
        }

        /// <summary>
        /// Status starts as "Success" and keeps that value until StartFlash changes it.
        /// </summary>
        public DeviceFlash(ECIP.Target mapTarget, byte[] mapData, string eventLoggerName)
        {
            this.iTarget = mapTarget;
            this.dataToFlash = mapData;
            this.eventLogger = new EventLogger(eventLoggerName);
            status = "Success";
        }

        /// <summary>
        /// Blocks until the whole sequence and the reboot check finish. Any failed step or an abort
        /// breaks out of the do/while(false) block and the flash ends Failed without probing for
        /// the application; the reboot wait and connection close still run.
        /// </summary>
        public bool StartFlash()
        {
            success = false;
            flashing = true;
            uint xferid = 0;
            uint size = 0;
            // The device id comes from the target address and is passed to every transfer call, so
            // all of them address the same device.
            byte devid = ECIP.Incendia.GetDeviceID(iTarget.GetTargetAddress());
            Stopwatch durationtime = new Stopwatch();
            durationtime.Start();
            IntPtr conn = IntPtr.Zero;
            // This one-element array is handed to StartXfer, FlashXfer and StartProgram in turn,
            // so the same array reaches each step of the transfer.
            IntPtr[] chuncks = new IntPtr[1];

            do
            {
                if (stopFlash)
                {
                    break;
                }

                if (ECIP.Connection.OpenPriorityCommunication(iTarget) != ECIP.MAPPort.Status.ConnectionOpened)
                {
                    break;
                }


                // Enable the bootloader with the current NodeID while at the tank on table. 
                ECIP.Incendia.EnableBootLoadMode(false);

                // A fixed 20-second pause comes before polling, so reaching the bootloader takes
                // at least 20 s plus up to about 120 s in WaitForBootloader.
                Thread.Sleep(20 * 1000);

                if (!WaitForBootloader())
                {
                    status = "Failed";
                    eventLogger.ThresholdNotice("Flash - Device Not in Bootloader mode, aborting Flash - target: " + iTarget.GetTargetAddress(), LogEventThreshold.LowThresholdValue);
                    break;
                }

                if (stopFlash)
                {
                    break;
                }

                status = "Erasing";
                //// Do a erase anyway just to make sure it is completely erased
                if (!ECIP.Incendia.SendEraseFlashMemory(iTarget, 1000 * 120))
                {
                    status = "Failed";
                    eventLogger.ThresholdNotice("FW Update - EraseFlash failed, target: " + iTarget.GetTargetAddress(), LogEventThreshold.LowThresholdValue);
                    break;
                }

                if (stopFlash)
                {
                    break;
                }

                //// Now do the flash for real
                if (!ECIP.Incendia.StartXfer(devid, out conn, out xferid, out size, chuncks, iTarget.GetTargetAddress()))
                {
                    status = "Failed";
                    eventLogger.ThresholdNotice("FW Update - StartXfer failed, target: " + iTarget.GetTargetAddress(), LogEventThreshold.LowThresholdValue);
                    break;
                }

                bool aborted = false;

                using (MemoryStream fs = new MemoryStream(dataToFlash))
                {
                    // Size comes from StartXfer. For example, 1000 bytes with size 256 gives 3
                    // full chunks plus 1 for the 232-byte remainder, so 4 in all. An image shorter
                    // than size is one chunk, and an empty image still gets one zero-length chunk.
                    totalChunks = (int)(fs.Length / size);
                    if (totalChunks < 1)
                    {
                        totalChunks = 1; // need at least one chunk
                    }
                    else if (fs.Length % size > 0)
                        totalChunks++;

                    currentChunk = 0;

                    for (int chunkIndex = 0; chunkIndex < totalChunks; chunkIndex++)
                    {
                        success = false;
                        byte[] bDataChunk;
                        // Only the last chunk can be shorter; with 1000 bytes and size 256, chunk
                        // 3 gets 1000 - 768 = 232 bytes.
                        if (fs.Length - fs.Position < size)  // not enough data or last chunk to send
                        {
                            bDataChunk = new byte[fs.Length - fs.Position];
                        }
                        else
                        {
                            bDataChunk = new byte[size];
                        }

                        // The buffer length never exceeds the bytes left, so each read takes the
                        // next bytes of the image in order.
                        fs.Read(bDataChunk, 0, bDataChunk.Length);  // fill data chunk

                        lastReflashPercent = (int)((double)chunkIndex / totalChunks * 100.0);

                        eventLogger.ThresholdInformation("FW Update - Start Bootloader XFER id: " + xferid.ToString() + ", Chunk#: " + chunkIndex + ", Total Chunks: " + totalChunks.ToString() + ", Size of Chunk: " + bDataChunk.Length.ToString() + " target: " + iTarget.GetTargetAddress(), LogEventThreshold.HighThresholdValue);

                        // The full size is passed even for a short last chunk, together with the
                        // chunk index and the buffer, which is passed by ref.
                        if (!ECIP.Incendia.FlashXfer(devid, ref xferid, size, chunkIndex, ref bDataChunk, chuncks, iTarget.GetTargetAddress()))
                        {
                            status = "Failed";
                            eventLogger.ThresholdNotice("FW Update - FlashXfer failed, target: " + iTarget.GetTargetAddress(), LogEventThreshold.LowThresholdValue);
                            aborted = true;
                            break;
                        }


                        // Adds 25 ms per chunk, so a 400-chunk image spends 10 s in these pauses.
                        System.Threading.Thread.Sleep(25);
                        currentChunk++;
                        if (stopFlash)
                        {
                            eventLogger.ThresholdNotice("FW Update - Stop Flash request recieved, target: " + iTarget.GetTargetAddress(), LogEventThreshold.LowThresholdValue);
                            aborted = true;
                            break;
                        }

                        // Status changes to "Writing" only after the first chunk succeeds, so
                        // during chunk 0 it still reads "Erasing".
                        status = "Writing";
                    }
                }

                // The breaks inside the for loop leave only that loop, so this flag carries the
                // failure or abort out of the do/while block.
                if (aborted)
                {
                    break;
                }

                //// If we made it here then we were successful all the way through!
                //// Start the program in the bootloader which will reboot device
                if (!ECIP.Incendia.StartProgram(devid, chuncks, (uint)dataToFlash.Length, ECIP.Incendia.CalculateChecksum(dataToFlash), iTarget.GetTargetAddress()))
                {
                    status = "Failed";
                    eventLogger.ThresholdNotice("FW Update - StartProgram failed, target: " + iTarget.GetTargetAddress(), LogEventThreshold.LowThresholdValue);
                    break;
                }

                // Here success means only that the transfer finished; its final value is set after
                // the reboot check.
                success = true;
            } while (false);

            status = "Waiting for Reboot";
            eventLogger.ThresholdNotice("FW Update - Waiting for reboot..., target: " + iTarget.GetTargetAddress(), LogEventThreshold.LowThresholdValue);

            //Wait for the Incendia DD device to reboot
            System.Threading.Thread.Sleep(WaitForRebootTime * 1000);

            // The application probe runs only when every step succeeded; otherwise the flash is
            // marked Failed without it.
            if (success && WaitForApplication())
            {
                status = "Success";
                success = true;
                eventLogger.ThresholdNotice("FW Update - Success, target: " + iTarget.GetTargetAddress(), LogEventThreshold.LowThresholdValue);
            }
            else
            {
                status = "Failed";
                success = false;
                eventLogger.ThresholdNotice("FW Update - Failed, target: " + iTarget.GetTargetAddress(), LogEventThreshold.LowThresholdValue);
            }

            ECIP.Connection.ClosePriorityCommunication(iTarget);

            flashing = false;


            durationtime.Stop();
            eventLogger.ThresholdNotice("Duration: " + durationtime.Elapsed, LogEventThreshold.LowThresholdValue);
            return success;
        }

        /// <summary>
        /// Polls StartXfer up to 120 times, one second apart. The first success means the
        /// bootloader answers, and that probe transfer is aborted before returning true, which
        /// leaves StartFlash to open its own transfer. If all 120 tries fail, it returns false.
        /// </summary>
        private bool WaitForBootloader()
        {
            uint xferid;
            uint size;
            IntPtr conn;
            IntPtr[] chuncks = new IntPtr[1];

            byte devid = ECIP.Incendia.GetDeviceID(iTarget.GetTargetAddress());

            int timeout = 120;
            while (timeout > 0)
            {
                timeout--;
                if (ECIP.Incendia.StartXfer(devid, out conn, out xferid, out size, chuncks, iTarget.GetTargetAddress()))
                {
                    ECIP.Incendia.AbortFlash(conn, xferid, iTarget.GetTargetAddress());
                    return true;
                }
                Thread.Sleep(1000);
            }

            return false;
        }

        /// <summary>
        /// Inverts the bootloader probe. A StartXfer that succeeds means the bootloader still
        /// answers, so the probe is aborted and it retries after a second. The first failure is
        /// taken as the device having left the bootloader. After 120 answered probes it returns
        /// false.
        /// </summary>
        private bool WaitForApplication()
        {
            uint xferid;
            uint size;
            IntPtr conn;
            IntPtr[] chuncks = new IntPtr[1];

            byte devid = ECIP.Incendia.GetDeviceID(iTarget.GetTargetAddress());

            int timeout = 120;
            while (timeout > 0)
            {
                timeout--;
                if (ECIP.Incendia.StartXfer(devid, out conn, out xferid, out size, chuncks, iTarget.GetTargetAddress()))
                {
                    ECIP.Incendia.AbortFlash(conn, xferid, iTarget.GetTargetAddress());
                }
                else
                {
                    return true;
                }
                Thread.Sleep(1000);
            }

            return false;
        }

        private void CalculatePercentComplete(int percent)
        {
            double data = 100.0 / (totalChunks / 2.0) + percent;

            if (data > 100.0)
            {
                data = 100.0;
            }

            if ((int)data == 100)
            {
                status = "100";
                currentChunk = 100;
            }
            else
            {
                status = "99";
                currentChunk = (int)data;
            }
        }
    }
}

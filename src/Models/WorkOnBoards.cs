/*
 * Drives a chip's serial bootloader. Request frames come from the chip object and travel through
 * SPort_TxRx, and each reply goes back to the chip's matching _Check method, whose errCode is
 * copied into errCode. SPort_Send discards stale input, resets the receive signal and writes;
 * SPort_Recv then gathers bytes, woken by the DataReceived handler, until CheckRecvData reports a
 * complete or oversized reply or the line goes quiet. Erase, block-wise read and write, digest
 * verify, reboot, authentication and register edits build on that exchange, and the file and HEX
 * flows chain erase, write and SHA-256 verify. Progress goes out through OnFlashProc as CurStep
 * over MaxStep, which ResetStep sets before a run, and GetInfo must succeed before anything that
 * uses FlashSize.
 */
using System;

using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using System.IO.Ports;

using System.Security.Cryptography;

/**********************************************************/

#pragma warning disable IDE0060

namespace Ava6627DFU.Models
{
    public class WorkOnBoards : ViewModeBase
    {
        /// <summary>
        /// Outcome of CheckRecvData: WAIT when fewer bytes than expected are counted, OK on an
        /// exact count, and FAIL when more are counted or a negative length was given. INIT is not
        /// returned by the code here.
        /// </summary>
        public enum REVSTA
        {
            INIT = 0x00,
            WAIT,
            OK,
            FAIL
        }

        /// <summary>
        /// Static, so one setting picks Chinese or English for the bilingual messages of every
        /// instance; the Debug lines written through Log stay in Chinese either way.
        /// </summary>
        public static bool isChinese = true;

        public delegate void LogInfo(string info);
        /// <summary>
        /// Raised with verify results, verify retry messages and the block status seen while
        /// finishing the last block of a flash write.
        /// </summary>
        public event LogInfo OnLog;

        public delegate void OnFlash(OPSTA sta, string info, double value, double max);
        /// <summary>
        /// Raised only from ShowProcInfo, always with OPSTA.RUN, and with CurStep and MaxStep as
        /// the value and maximum.
        /// </summary>
        public event OnFlash OnFlashProc;

        public SerialPort sPort = new SerialPort();

        /// <summary>
        /// Signalled by the DataReceived handler and reset by SPort_Send just before each write, so
        /// a receive only wakes for data that arrives after its request went out.
        /// </summary>
        private AutoResetEvent eventRecv = new AutoResetEvent(false);

        /// <summary>
        /// Restarted when a frame starts going out and stopped after the receive, so the receive
        /// log shows the time elapsed since sending began.
        /// </summary>
        private Stopwatch swTime = new Stopwatch();

        private string _TxLog = string.Empty;
        /// <summary>
        /// Hex text of the most recent frame written; it is rebuilt on every send and also passed
        /// to Log.
        /// </summary>
        public string TxLog
        {
            get => _TxLog;
            set => SetValue(ref _TxLog, value);
        }

        private string _RxLog = string.Empty;
        /// <summary>
        /// Hex text of the most recent reply; it is only replaced when a receive gathers at least
        /// one byte.
        /// </summary>
        public string RxLog
        {
            get => _RxLog;
            set => SetValue(ref _RxLog, value);
        }

        /// <summary>
        /// Replaced by the output of chip.GetInfo_Check each time GetInfo gets a reply.
        /// </summary>
        public DeviceInfo deviceInfo = new DeviceInfo();

        private int _FlashSize = 0x00;
        /// <summary>
        /// Flash size in bytes, 0 until GetInfo succeeds. GetInfo sets it to 1 shifted left by the
        /// low byte of the flash ID, so a low byte of 0x13 gives 524288. EraseFlashEx with CHIP,
        /// InnerErase and the CFG-buffer writer read it.
        /// </summary>
        public int FlashSize
        {
            get => _FlashSize;
            set => SetValue(ref _FlashSize, value);
        }

        /// <summary>
        /// Builds every request frame and parses every reply; its errCode is copied out after each
        /// parse.
        /// </summary>
        public DUTChip chip = new DUTChip();

        /// <summary>
        /// Progress counters. Erase, read and write steps add to CurStep, ShowProcInfo clamps it to
        /// MaxStep, and ResetStep sets both before a run.
        /// </summary>
        public int MaxStep = 0;
        public int CurStep = 0;

        /// <summary>
        /// When a reply is parsed, this is set from chip.errCode. When no reply arrives, most
        /// operations leave it at 0, while SetBaudrate and the Init overloads leave it as it was,
        /// and GetInfo never touches it.
        /// </summary>
        public int errCode = 0;

        /**************************************************************/

        public WorkOnBoards()
        {
            // Subscribed once here. The handler only wakes the receiver; all reading happens on
            // the thread that called SPort_Recv.
            sPort.DataReceived += SPort_DataReceived;
        }

        /// <summary>
        /// Writes only to the Debug output, prefixed with the calling member's name; a null message
        /// is dropped.
        /// </summary>
        private static void Log(string info, [CallerMemberName] string memberName = "")
        {
            if(info == null) return;

            info = string.Concat("[", memberName, "] ", info);

            Debug.WriteLine(info);
        }

        /// <summary>
        /// Reacts only to character data, skipping the end-of-file event type, and reads nothing
        /// itself.
        /// </summary>
        private void SPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if(e.EventType != SerialData.Chars)
            {
                return;
            }

            eventRecv.Set();
        }

        /// <summary>
        /// Any open port is closed first so new settings take effect, and an empty port name leaves
        /// it closed and returns false. Settings are 8 data bits, one stop bit and no parity.
        /// Exceptions are logged, and the result is whatever IsOpen reports afterwards.
        /// </summary>
        public bool Open(string portname, int baudrate)
        {
            try
            {
                if(sPort.IsOpen) sPort.Close();

                if(!string.IsNullOrEmpty(portname))
                {
                    sPort.PortName = portname;
                    sPort.BaudRate = baudrate;
                    sPort.DataBits = 8;
                    sPort.StopBits = StopBits.One;
                    sPort.Parity = System.IO.Ports.Parity.None;

                    sPort.Open();
                }
            }
            catch (Exception ex)
            {
                Log("SerialPort Open Error! " + ex.Message);
            }

            return sPort.IsOpen;
        }

        /// <summary>
        /// Returns true when the port ends up closed, including when it was already closed; an
        /// exception is logged and gives false.
        /// </summary>
        public bool Close()
        {
            try
            {
                if(sPort.IsOpen) sPort.Close();

                return !sPort.IsOpen;
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Refuses a closed port and a null or empty frame. After writing, it sleeps for roughly
        /// the time the frame needs on the wire, so SPort_Recv starts its wait near the end of
        /// transmission.
        /// </summary>
        public bool SPort_Send(byte[] txd)
        {
            if(!sPort.IsOpen) return false;

            if (txd == null || txd.Length == 0) return false;

            try
            {
                // Ten bit-times per byte (start, eight data, stop): 12 bytes at 115200 baud give
                // 1/115200 × 1000 × 10 × 12 ≈ 1.04 ms.
                double delay = 1.0 / sPort.BaudRate * 1000 * 10 * txd.Length;
               
                Log(">> " + DateTime.Now.ToString("HH:mm:ss.fff") + $" Len: {txd.Length} Bytes, {delay:f1}ms");

                TxLog = FirmwareFile.BytesToHexStr(txd, " ", 1031);

                Log(TxLog);

                // Stale input and any leftover signal are dropped before the write, so earlier
                // bytes cannot be taken as this frame's reply.
                sPort.DiscardInBuffer();

                eventRecv.Reset();

                swTime.Restart();

                sPort.Write(txd, 0, txd.Length);

                // The time Write itself took is subtracted. A negative result becomes a fixed 5 ms
                // pause, and the cast to int truncates, so 1.04 ms becomes 1 ms.
                delay -= swTime.ElapsedMilliseconds;
                if (delay < 0) delay = 5;
                if (delay > 0)
                {
                    Thread.Sleep((int)delay);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log("SerialPort Send Error! " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// The first chunk must arrive within timeout. After that the limit becomes the gap time
        /// and restarts with every signal, so a reply ends after that much silence. Returns true
        /// whenever at least one byte was gathered, even short of rxlen. An rxlen of 0, a closed
        /// port, no data or an exception all give false with rxd null.
        /// </summary>
        public bool SPort_Recv(out byte[] rxd, int rxlen = -1, int timeout = 1000)
        {
            rxd = null;

            if (!sPort.IsOpen) return false;

            if (rxlen == 0) return false;

            // Quiet gap that ends a reply once data has started: 100 ms, or 150 ms at 38400 baud
            // and below.
            int gapTimeout = 100;

            if (sPort.BaudRate <= 38400) gapTimeout = 150;

            try
            {
                List<byte> lsbuff = new List<byte>();

                Stopwatch swIdle = Stopwatch.StartNew();

                while (swIdle.ElapsedMilliseconds < timeout)
                {
                    // The 5 ms wait keeps the loop rechecking the stopwatch when no signal comes.
                    if (eventRecv.WaitOne(5))
                    {
                        int bytesToRead = sPort.BytesToRead;
                        
                        // Once any signal arrives, the remaining wait is the gap time, not the
                        // caller's timeout.
                        timeout = gapTimeout;
                        swIdle.Restart();

                        // A signal can find the buffer already emptied by the previous read, but
                        // the gap timer has still restarted.
                        if (bytesToRead > 0)
                        {
                            byte[] buff = new byte[bytesToRead];

                            sPort.Read(buff, 0, buff.Length);

                            lsbuff.AddRange(buff);

                            // With rxlen -1 the first chunk ends the read, because CheckRecvData
                            // returns FAIL for negative lengths. A FAIL caused by surplus bytes
                            // also ends the read, and the gathered bytes are still returned as
                            // success; the chip's check methods then judge the content.
                            if (CheckRecvData(lsbuff.ToArray(), rxlen) != REVSTA.WAIT)
                            {
                                break;
                            }
                        }
                    }
                }

                swIdle.Stop();

                swTime.Stop();


                // Bytes are returned raw, with doubled 0x10 bytes still in them; only the count in
                // CheckRecvData collapses them.
                if (lsbuff.Count > 0)
                {
                    rxd = lsbuff.ToArray();

                    if (rxd != null && rxd.Length > 0)
                    {
                        Log("<< " + DateTime.Now.ToString("HH:mm:ss.fff") + $" Len: {rxd.Length} Bytes, Time: {swTime.ElapsedMilliseconds}ms");

                        RxLog = FirmwareFile.BytesToHexStr(rxd, " ", 256);
                        Log(RxLog);

                        return true;
                    }
                }
                else
                {
                    string errinfo = isChinese ? "超时无数据返回!" : "No data returned after timeout!";
                    Log("<< " + DateTime.Now.ToString("HH:mm:ss.fff") + $" {errinfo}, Time: {swTime.ElapsedMilliseconds}ms");
                }
            }
            catch (Exception ex)
            {
                Log("SerialPort Recv Error! " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// An rxlen of 0 sends without reading and returns true with rxd null. Otherwise success
        /// needs both the send and a receive that gathered bytes.
        /// </summary>
        public bool SPort_TxRx(byte[] txd, out byte[] rxd, int rxlen = -1, int timeout = 1000)
        {
            rxd = null;

            if (!sPort.IsOpen) return false;

            if (txd == null || txd.Length == 0) return false;

            rxd = null;

            if (!SPort_Send(txd)) return false;

            if (rxlen == 0) return true;

            if (SPort_Recv(out byte[] rdt, rxlen, timeout))
            {
                rxd = rdt;
                rdt = null;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts the buffer with each pair of consecutive 0x10 bytes taken as one, then compares
        /// that count with len. A null buffer, or a raw buffer shorter than len, returns WAIT
        /// without counting. A negative len gives FAIL for any non-null buffer, because every count
        /// exceeds it.
        /// </summary>
        public static REVSTA CheckRecvData(byte[] buff, int len)
        {
            if (buff == null || buff.Length < len) return REVSTA.WAIT;

            // 移除字符重复项
            List<byte> ls = new List<byte>();

            bool isCheck = false;

            foreach (var bt in buff)
            {
                if (bt.Equals((byte)0x10))
                {
                    if (!isCheck)
                    {
                        isCheck = true;
                        ls.Add(bt);
                    }
                    else
                    {
                        // A 0x10 right after a kept one is dropped and clears the flag, so 10 10
                        // 10 counts as 2: the first is kept, the second dropped, and the third
                        // kept again.
                        isCheck = false;
                    }
                }
                else
                {
                    isCheck = false;
                    ls.Add(bt);
                }
            }

            if(ls.Count == len)
            {
                return REVSTA.OK;
            }
            else if(ls.Count < len)
            {
                return REVSTA.WAIT;
            }

            return REVSTA.FAIL;
        }

        /*************************************/
     
        public bool GetInfo()
        {
            // Expects a 24-byte reply, with only 100 ms for the first byte; on success FlashSize
            // is recomputed from the flash ID.
            byte[] cmd = chip.GetInfo();

            if (SPort_TxRx(cmd, out byte[] buf, 8 + 16, 100))
            {
                bool sta = chip.GetInfo_Check(buf, out deviceInfo);

                if(sta)
                {
                    FlashSize = 1 << ((int)deviceInfo.FlashID & 0xFF);

                    Log($"获取芯片信息成功! InfoVer:{deviceInfo.InfoVer}, RomVer:{deviceInfo.RomVer}, RootStatus:{deviceInfo.RootStatus}, " +
                        $"SwdStatus:{deviceInfo.SwdStatus}, DevVer:{deviceInfo.DevVer:X8}, FlashId:{deviceInfo.FlashID:X8}, Feature:{deviceInfo.Feature}");

                    return true;
                }

                Log("获取芯片信息失败!");
            }

            return false;
        }

        /// <summary>
        /// The command goes out at the current rate, and the local port switches only after the
        /// device acknowledges it, followed by a 2 ms pause before further traffic. A failed reply
        /// keeps the old rate. Exceptions, including one from changing the port's rate, are logged
        /// and give false.
        /// </summary>
        public bool SetBaudrate(int baudrate)
        {
            try
            {
                if (SPort_TxRx(chip.Baudrate(baudrate), out byte[] buf, 8, 1000))
                {
                    errCode = 0;
                    bool sta = chip.Baudrate_Check(buf);
                    errCode = chip.errCode;

                    if (sta)
                    {
                        Log("设置波特率成功!");
                        sPort.BaudRate = baudrate;
                        Thread.Sleep(2);

                        return true;
                    }

                    Log("设置波特率失败!");
                }
            }
            catch (Exception ex)
            {
                Log("本地设置波特率异常!" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Sends the init frame and expects 12 bytes. flashID comes from Init_Check and stays 0
        /// when no reply arrives; unlike the other overload, the failure log carries errCode.
        /// </summary>
        public bool Init(bool isInitExflash, out uint flashID)
        {
            flashID = 0x00;
            if (SPort_TxRx(chip.Init(isInitExflash), out byte[] buf, 8 + 4, 1000))
            {
                errCode = 0;
                bool sta = chip.Init_Check(buf, out flashID);
                errCode = chip.errCode;
                
                if (sta)
                {
                    Log("系统初始化成功!");
                    return true;
                }

                Log("系统初始化失败! errCode:" + errCode);
                
            }

            return false;
        }

        /// <summary>
        /// Same exchange as the flag overload, but with a caller-supplied payload for chip.Init.
        /// </summary>
        public bool Init(byte[] data, out uint flashID)
        {
            flashID = 0x00;

            if (SPort_TxRx(chip.Init(data), out byte[] buf, 8 + 4, 1000))
            {
                errCode = 0;
                bool sta = chip.Init_Check(buf, out flashID);
                errCode = chip.errCode;

                if (sta)
                {
                    Log("系统初始化成功!");
                    return true;
                }

                Log("系统初始化失败!");
            }

            return false;
        }

        /// <summary>
        /// Passes address and size through unrounded, and counts one progress step before sending,
        /// even if the exchange fails.
        /// </summary>
        public bool EraseFlash(ERASE_TYPE type, uint addr = 0x00, uint size = 0x00, int timeout = 15000)
        {
            errCode = 0;
            CurStep++;

            if (SPort_TxRx(chip.EraseFlash(type, addr, size), out byte[] buf, 8, timeout))
            {
                bool sta = chip.EraseFlash_Check(buf);
                errCode = chip.errCode;
                if (sta)
                {
                    Log("擦除Flash成功!");
                    return true;
                }

                Log("擦除Flash失败!");
            }

            return false;
        }

        /// <summary>
        /// Rounds size up to whole erase units before sending and reports through ShowProcInfo, but
        /// adds no progress step. For SECTOR_4K, a size of 5000 leaves remainder 904, so 2 units
        /// and 8192 bytes are requested; size 0 requests 0. CHIP uses FlashSize as the unit, so
        /// GetInfo must have run first, since a unit of 0 makes the modulo throw.
        /// </summary>
        public bool EraseFlashEx(ERASE_TYPE type, uint addr = 0x00, uint size = 0x00, int timeout = 25000)
        {
            errCode = 0;

            uint unitSize = 4096;
            switch (type)
            {
                case ERASE_TYPE.SECTOR_4K:  unitSize = 4 * 1024; break;
                case ERASE_TYPE.BLOCK_32K:  unitSize = 32 * 1024; break;
                case ERASE_TYPE.BLOCK_64K:  unitSize = 64 * 1024; break;
                case ERASE_TYPE.CHIP:       unitSize = (uint)FlashSize; break;
            }

            string promptMessage;

            uint remainder = size % unitSize;
            long unitCount = size / unitSize + (remainder > 0 ? 1 : 0);
            // size is reused to hold the unit count, and it is multiplied back by unitSize when
            // the frame is built.
            size = (uint)unitCount;

            ShowProcInfo(isChinese ? "擦除Flash中..." : "Flash Erasing...");

            if (SPort_TxRx(chip.EraseFlash(type, addr, size * unitSize), out byte[] buf, 8, timeout))
            {
                bool sta = chip.EraseFlash_Check(buf);
                errCode = chip.errCode;
                if (sta)
                {
                    promptMessage = isChinese ? "擦除Flash成功!" : "Erase Flash successful!";
                    Log(promptMessage);
                    ShowProcInfo(promptMessage);
                    return true;
                }

                promptMessage = isChinese ? "擦除Flash失败!" : "Erase Flash failed!";
                Log(promptMessage);
                ShowProcInfo(promptMessage);
            }
            return false;
        }

        /// <summary>
        /// Reads in blocks of 4096 bytes, each with its own request and a reply of 8 plus the block
        /// length within 1 s. A length of 10000 gives remainder 1808 and three blocks of 4096, 4096
        /// and 1808 bytes at address, +0x1000 and +0x2000, copied into readData at i × 4096. A
        /// failing block returns false with readData only partly filled, and length 0 returns true
        /// with an empty array.
        /// </summary>
        public bool Read(uint address, int length, out byte[] readData)
        {
            readData = new byte[length];
            byte[] buf = null;

            errCode = 0;

            string promptMessage = "";

            int blockSize = 4096;
            int remainder = length % blockSize;
            int blockCount = length / blockSize + (remainder > 0 ? 1 : 0);
            uint readaddr = address;

            // MaxStep gets the block count only when ResetStep left it at 0.
            if (MaxStep == 0) MaxStep = blockCount;

            for (int i = 0; i < blockCount; i++)
            {
                CurStep++;

                Log("正在读取..." + i);

                // The last block takes the remainder, except when length is an exact multiple of
                // 4096, where the next line restores a full block.
                int rlen = i == blockCount - 1 ? remainder : blockSize;
                if (remainder == 0) rlen = blockSize;

                readaddr = (uint)(address + i * blockSize);

                if (SPort_TxRx(chip.Read(readaddr, rlen), out buf, 8 + rlen, 1000))
                {
                    bool sta = chip.Read_Check(buf, out byte[] data);
                    errCode = chip.errCode;
                    // A block counts only when the parsed data has exactly the requested length.
                    if (sta && data != null && data.Length == rlen)
                    {
                        Log($"{i} 读取成功! Addr:0x{readaddr:X8}, Size:0x{rlen:X8}");

                        Array.Copy(data, 0, readData, i * blockSize, rlen);

                        promptMessage = isChinese ? $"{i} 读数据成功!" : $"{i} Reading data succeeded!";
                        ShowProcInfo(promptMessage + $" Addr:0x{readaddr:X8}, Size:0x{rlen:X8}");
                    }
                    else
                    {
                        Log($"{i} 读取失败!");
                        return false;
                    }
                }
                else
                {
                    Log($"{i} 读取数据失败!");
                    return false;
                }
            }

            promptMessage = isChinese ? "读数据成功!" : "Reading data succeeded!";
            ShowProcInfo(promptMessage + $" Addr:0x{address:X8}, Size:0x{length:X8}");
            return true;
        }
        
        /// <summary>
        /// Splits writeData, not length, into 4096-byte blocks; length only appears in the closing
        /// message, and a null writeData throws. Each block frame is tried up to three times. For
        /// start addresses strictly between INFLASH_BASE and RAM_BASE, empty frames at the block
        /// address follow while the blockStatus from Write_Check stays below a per-block target.
        /// Any exhausted retry returns false at once, leaving earlier blocks written.
        /// </summary>
        public bool Write(uint address, int length, byte[] writeData, string fileType = "")
        {
            errCode = 0;

            int remainder = writeData.Length % 4096;
            int blockCount = writeData.Length / 4096 + (remainder > 0 ? 1 : 0);
            string promptMessage;

            int blockStatus = 3;

            for (int i = 0; i < blockCount; i++)
            {
                CurStep++;

                // The sum is computed as a long, so address plus offset cannot wrap before the
                // cast back to uint when the frame is built.
                long writeaddr = address + i * 4096;
                int wlen = 4096;

                errCode = 0;

                byte[] block = null;
                byte[] reply = null;

                Log("正在写入Bin..." + i);

                // Only the last block can be short; its buffer is sized to the remainder, so the
                // frame carries wlen bytes.
                if (remainder > 0 && i == blockCount - 1)
                {
                    wlen = remainder;
                    block = new byte[remainder];
                    Array.Copy(writeData, i * 4096, block, 0, remainder);
                }
                else
                {
                    block = new byte[4096];
                    Array.Copy(writeData, i * 4096, block, 0, 4096);
                }

                // The frame is built once, and the same bytes are resent on each retry.
                byte[] frame = chip.Write((uint)writeaddr, wlen, block);

                // j runs from 0 to try_cnt, so a try_cnt of 2 gives three attempts.
                int try_cnt = 2;
                for (int j = 0; j <= try_cnt; j++)
                {
                    if (SPort_TxRx(frame, out reply, 8 + 4, 1000))
                    {
                        bool sta = chip.Write_Check(reply, out blockStatus);
                        errCode = chip.errCode;
                        if (sta)
                        {
                            Log(i + " 写" + fileType + "数据成功!");

                            promptMessage = isChinese ? $"{i} 写{fileType}数据成功!" : $"{i} Writing {fileType} data succeeded!";
                            ShowProcInfo(promptMessage + $" Addr:0x{writeaddr:X8}, Size:0x{wlen:X8}");

                            break;
                        }

                        // A parsed reply that fails the check is retried like one that never
                        // arrived.
                        Log(i + "." + j + " 写" + fileType + "数据失败!");

                        
                        if (j >= try_cnt) return false;

                    }
                    else
                    {
                        Log(i + "." + j + " 写" + fileType + "数据失败!");

                        if (j >= try_cnt) return false;
                    }
                }

                // The range test below uses the write's start address for every block, not the
                // block's own address.
                if (i == blockCount - 1)
                {
                    // On the last block, empty frames are sent until blockStatus reads 3, for up
                    // to 11 attempts, with a 100 ms pause after success.
                    if (blockStatus != 3 && (address < (uint)GLOBAL_ADDR.RAM_BASE && address > (uint)GLOBAL_ADDR.INFLASH_BASE))
                    {
                        try_cnt = 10;
                        for (int j = 0; j <= try_cnt; j++)
                        {
                            if (SPort_TxRx(chip.Write((uint)writeaddr, 0, null), out reply, 8 + 4, 1000))
                            {
                                bool sta = chip.Write_Check(reply, out blockStatus);
                                errCode = chip.errCode;
                                OnLog?.Invoke($"block:{blockStatus}");
                                if (sta && blockStatus == 3)
                                {
                                    Log(i + " 写" + fileType + " 空数据成功!");

                                    promptMessage = isChinese ? $"{i} 写{fileType}空数据成功!" : $"{i} Writing {fileType} data succeeded!";
                                    ShowProcInfo(promptMessage + $" Addr:0x{writeaddr:X8}, Size:0x{wlen:X8}");

                                    Task.Delay(100).Wait();
                                    break;
                                }

                                Log(i + "." + j + " 写" + fileType + "空数据失败!");

                                if (j >= try_cnt) return false;

                            }
                            else
                            {
                                Log(i + "." + j + " 写" + fileType + "空数据失败!");
                                if (j >= try_cnt) return false;
                            }
                        }
                    }
                }
                else
                {
                    // On earlier blocks, a blockStatus of 1 or less triggers up to 6 empty frames,
                    // until it rises above 1.
                    if (blockStatus <= 1 && (address < (uint)GLOBAL_ADDR.RAM_BASE && address > (uint)GLOBAL_ADDR.INFLASH_BASE))
                    {
                        try_cnt = 5;
                        for (int j = 0; j <= try_cnt; j++)
                        {
                            if (SPort_TxRx(chip.Write((uint)writeaddr, 0, null), out reply, 8 + 4, 1000))
                            {
                                bool sta = chip.Write_Check(reply, out blockStatus);
                                errCode = chip.errCode;
                                if (sta && blockStatus > 1)
                                {
                                    Log(i + " 写" + fileType + " 空数据成功!");
                                    promptMessage = isChinese ? $"{i} 写{fileType}空数据成功!" : $"{i} Writing {fileType} data succeeded!";
                                    ShowProcInfo(promptMessage + $" Addr:0x{writeaddr:X8}, Size:0x{wlen:X8}");

                                    break;
                                }

                                Log(i + "." + j + " 写" + fileType + "空数据失败!");

                                if (j >= try_cnt) return false;

                            }
                            else
                            {
                                Log(i + "." + j + " 写" + fileType + "空数据失败!");

                                if (j >= try_cnt) return false;
                            }
                        }
                    }
                }
            }

            // Reports the caller's length and start address, even though the bytes written follow
            // writeData's own size.
            promptMessage = isChinese ? $"写{fileType}数据成功!" : $"Write {fileType} data successfully!";
            ShowProcInfo(promptMessage + $" Addr:0x{address:X8}, Size:0x{length:X8}");
            return true;
        }

        /// <summary>
        /// Expects 8 plus 4 bytes for CRC32 and 8 plus 32 for any other type, allowing 15 s for the
        /// device to compute. Success needs a digest of that size that equals verifyData byte for
        /// byte; a null verifyData fails.
        /// </summary>
        public bool Verify(VERIFY_TYPE verify_type, uint address, int length, byte[] verifyData)
        {
            errCode = 0;
            int digestSize = verify_type == VERIFY_TYPE.CRC32 ? 4 : 32;
            if (SPort_TxRx(chip.Verify(verify_type, address, length), out byte[] buf, 8 + digestSize, 15000))
            {
                bool sta = chip.Verify_Check(buf, out byte[] digest); ;
                errCode = chip.errCode;
                if (sta && digest != null && digest.Length == digestSize && verifyData != null && digest.SequenceEqual(verifyData))
                {
                    Log("对指定地址范围内数据进行校验成功!");
                    return true;
                }

                Log("对指定地址范围内数据进行校验失败!");
            }

            return false;
        }

        /// <summary>
        /// Same exchange as the comparing overload, but it hands the device's digest back instead
        /// of comparing; verifyData is null when no reply arrives.
        /// </summary>
        public bool Verify(VERIFY_TYPE verify_type, uint address, int length, out byte[] verifyData)
        {
            verifyData = null;
            errCode = 0;
            int digestSize = verify_type == VERIFY_TYPE.CRC32 ? 4 : 32;
            if (SPort_TxRx(chip.Verify(verify_type, address, length), out byte[] buf, 8 + digestSize, 15000))
            {
                bool sta = chip.Verify_Check(buf, out verifyData); ;
                errCode = chip.errCode;
                if (sta && verifyData != null && verifyData.Length == digestSize)
                {
                    Log("对指定地址范围内数据读取校验成功!");
                    return true;
                }

                Log("对指定地址范围内数据读取校验失败!");
            }

            return false;
        }

        /// <summary>
        /// Sends the given address and expects an 8-byte reply; the logs describe this as setting
        /// the start address.
        /// </summary>
        public bool Reboot(uint address = 0x00)
        {
            errCode = 0;
            if (SPort_TxRx(chip.Reboot(address), out byte[] buf, 8, 1000))
            {
                bool sta = chip.Reboot_Check(buf);
                errCode = chip.errCode;
                if (sta)
                {
                    Log("设置启动地址成功!");
                    return true;
                }

                Log("设置启动地址失败!");
            }

            return false;
        }

        /// <summary>
        /// Fetches the 32-byte challenge that GetRoot signs; anything other than exactly 32 bytes
        /// counts as failure.
        /// </summary>
        public bool AuthChallenge(out byte[] data)
        {
            data = null;
            errCode = 0;

            if (SPort_TxRx(chip.AuthChallenge(), out byte[] buf, 8 + 32, 1000))
            {
                bool sta = chip.AuthChallenge_Check(buf, out data);
                errCode = chip.errCode;
                if (sta && data != null && data.Length == 32)
                {
                    Log("获取随机数成功!");
                    return true;
                }

                Log("获取随机数失败!");
            }

            return false;
        }

        /// <summary>
        /// Sends the signature and public key built by GetRoot and expects an 8-byte
        /// acknowledgement.
        /// </summary>
        public bool AuthResponse(byte[] signature, byte[] publickey)
        {
            errCode = 0;
            if (SPort_TxRx(chip.AuthResponse(signature, publickey), out byte[] buf, 8, 1000))
            {
                bool sta = chip.AuthResponse_Check(buf);
                errCode = chip.errCode;
                if (sta)
                {
                    Log("获取随机数成功!");
                    return true;
                }

                Log("获取随机数失败!");
            }

            return false;
        }

        /// <summary>
        /// Lock and unlock share one frame builder and allow 10 s for the reply.
        /// </summary>
        public bool Lock(bool isLock)
        {
            errCode = 0;
            if(SPort_TxRx(chip.Lock(isLock), out byte[] buf, 8, 10000))
            {
                bool sta = chip.Lock_Check(buf);
                errCode = chip.errCode;
                if (sta)
                {
                    Log("对芯片上锁或解锁成功!");
                    return true;
                }

                Log("对芯片上锁或解锁失败!");
            }

            return false;
        }

        /// <summary>
        /// MSB-first CRC with an initial value of 0 and no final XOR; null or empty input returns
        /// 0. Example: the single byte 0x01 starts Crc at 0x0100, seven shifts bring it to 0x8000,
        /// and the eighth shifts out the top bit and XORs in 0x1021, giving 0x1021.
        /// </summary>
        public static ushort CRC16_CCITT(byte[] buff)  // CRC-16/CCITT  X16+X12+X5+1
        {
            ushort poly = 0x1021;
            ushort Crc = 0x0000;
            if(buff == null || buff.Length == 0) { return Crc; }

            foreach (byte v in buff)
            {
                // The byte goes into the high half because bits are processed from the top.
                Crc ^= (ushort)(v << 8);
                for (int i = 0; i < 8; i++)
                {
                    if ((Crc & 0x8000) == 0)
                        Crc <<= 1;
                    else
                        Crc = (ushort)((Crc << 1) ^ poly);
                }
            }

            return Crc;
        }

        /// <summary>
        /// A zero or negative maxStep leaves MaxStep at 0, which lets Read, InnerErase and
        /// OuterErase fill in their own step counts.
        /// </summary>
        public void ResetStep(int maxStep = 0)
        {
            MaxStep = maxStep > 0 ? maxStep : 0;
            CurStep = 0;
        }

        /// <summary>
        /// Clamps CurStep to MaxStep before raising the event, so while MaxStep is 0 every report
        /// carries 0 of 0.
        /// </summary>
        private void ShowProcInfo(string msg, int step = -1)
        {
            if (CurStep >= MaxStep) CurStep = MaxStep;

            OnFlashProc?.Invoke(OPSTA.RUN, msg, CurStep, MaxStep);
        }


        /// <summary>
        /// Loads the private scalar on P-256, exports the public point and returns X then Y, each
        /// byte-reversed, for 64 bytes in all. If either coordinate is null or not 32 bytes, it
        /// returns an empty array. Exceptions from the key import propagate to the caller.
        /// </summary>
        public byte[] GetPublicKey(byte[] privateKey)
        {
            byte[] publickey = new byte[0];

            var ecDsa = ECDsa.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                D = privateKey
            });

            var publicKeyX = ecDsa.ExportParameters(true).Q.X;
            var publicKeyY = ecDsa.ExportParameters(true).Q.Y;

            if (publicKeyX == null || publicKeyY == null || publicKeyX.Length != 32 || publicKeyY.Length != 32)
            {
                return publickey;
            }

            publickey = new byte[publicKeyX.Length + publicKeyY.Length];

            Array.Reverse(publicKeyX);//小端传输，高低字节反转
            Array.Reverse(publicKeyY);

            Array.Copy(publicKeyX, publickey, publicKeyX.Length);
            Array.Copy(publicKeyY, 0, publickey, publicKeyX.Length, publicKeyY.Length);

            return publickey;
        }

        /// <summary>
        /// Returns the 32-byte SHA-256 of data.
        /// </summary>
        public byte[] GetHash(byte[] data)
        {
            SHA256 mySHA256 = SHA256.Create();
            byte[] HashValue = mySHA256.ComputeHash(data);

            return HashValue;
        }

        /// <summary>
        /// Signs data with SHA-256 on P-256, using the default signature format of r then s, 32
        /// bytes each. Each half is reversed in place, matching the byte order GetPublicKey uses
        /// for the key; any other length gives an empty array.
        /// </summary>
        private byte[] GetSignData(byte[] privateKey, byte[] data)
        {
            var ecDsa = ECDsa.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                D = privateKey
            });

            byte[] sign = ecDsa.SignData(data, HashAlgorithmName.SHA256);

            if (sign == null || sign.Length != 64) 
            {
                return new byte[0];
            }

            Array.Reverse(sign, 0, 32);//小端传输，高低字节反转
            Array.Reverse(sign, 32, 32);

            return sign;
        }


        /// <summary>
        /// Register sequence run through Write, Read and EraseFlash, so each step adds progress and
        /// retries like a normal transfer. It first writes a zero word to 0x51000054. Encrypting
        /// then clears the second SEC_FLAG byte unless isTemp, sets bit 0x02 in ICF_CTL, waits 100
        /// ms and writes 3 to 0x51000054. Decrypting sets that SEC_FLAG byte to 0xFF unless isTemp,
        /// then writes the zero word again.
        /// </summary>
        public bool FlashEncrypt(bool isEncrypt, bool isTemp = true)
        {
            bool sta = false;

            sta = Write(0x51000054, 4, new byte[4]);

            if(isEncrypt)
            {
                if (!isTemp)
                {
                    // Only two bytes are read, and after the sector erase only those two are
                    // written back, so the rest of that 4K sector stays as the erase left it.
                    sta = Read(0x00401000, 2, out byte[] data);
                    if (!(sta && data != null) || !(data.Length == 2)) return false;

                    data[1] = 0x00;

                    // SEC_FLAG
                    if (!EraseFlash(ERASE_TYPE.SECTOR_4K, 0x00401000, 4096, 1000)) return false;
                    if (!Write(0x00401000, 2, data)) return false;
                }

                sta = Read(0x40002F14, 4, out byte[] icf_ctl);
                if (!(sta && icf_ctl != null) || !(icf_ctl.Length == 4)) return false;

                icf_ctl[0] |= 0x02;

                // ICF_CTL
                if (!Write(0x40002F14, 4, icf_ctl)) return false;
                // The 100 ms pause sits between the ICF_CTL write and the final control write.
                Thread.Sleep(100);

                if (!Write(0x51000054, 4, new byte[] { 0x03, 0x00, 0x00, 0x00 })) return false;
            }
            else
            {
                if (!isTemp)
                {
                    sta = Read(0x00401000, 2, out byte[] data);
                    if (!(sta && data != null) || !(data.Length == 2)) return false;

                    data[1] = 0xff;

                    // SEC_FLAG
                    if(!EraseFlash(ERASE_TYPE.SECTOR_4K, 0x00401000, 4096, 1000)) return false;
                    if(!Write(0x00401000, 2, data)) return false;
                    
                }
                
                if (!Write(0x51000054, 4, new byte[4])) return false;
            }

            return true;
        }

        /// <summary>
        /// A permanent enable is refused up front, so enabling only works with isTemp. Reads the
        /// word at 0x400E0024, passes bit 5 of its fourth byte to BinaryInfo.SetBit with 1 to
        /// enable or 0 to disable, and writes the word back. A permanent disable also passes bit 1
        /// of SWD_PORT_CTL0 to SetBit with 1.
        /// </summary>
        public bool SWDCtrl(bool isEnable, bool isTemp)
        {
            bool sta = false;

            if (isEnable && !isTemp) return false;

            sta = Read(0x400E0024, 4, out byte[] data);
            if (!(sta && data != null) || !(data.Length == 4)) return false;

            if (isEnable) data[3] = BinaryInfo.SetBit(data[3], 5, 1);
            else data[3] = BinaryInfo.SetBit(data[3], 5, 0);
            if (!Write(0x400E0024, 4, data)) return false;

            if(!isEnable && !isTemp)
            {
                // SWD_PORT_CTL0
                sta = Read(0x4000203E, 1, out byte[] swd_data);
                if (!(sta && swd_data != null) || !(swd_data.Length == 1)) return false;

                // The byte at 0x4000203E is shared: this edits bit 1, EfuseSecureCtrl ORs in 0x01
                // and SecureBootEnable ORs in 0x04. Each edit is a read-modify-write, so the other
                // bits are kept.
                swd_data[0] = BinaryInfo.SetBit(swd_data[0], 1, 1);

                if (!Write(0x4000203E, 1, swd_data)) return false;
            }

            return true;
        }

        /// <summary>
        /// Closes SWD for this session only, off the calling thread.
        /// </summary>
        public Task<bool> SwdClose() => Task.Run(() => SWDCtrl(false, true));

        /// <summary>
        /// Writes hashKey at the address labelled encryption_key, then ORs 0x01 into the byte at
        /// 0x4000203E; a null hashKey throws at its Length.
        /// </summary>
        private bool EfuseSecureCtrl(byte[] hashKey)
        {
            bool sta = false;
            // encryption_key
            sta = Write(0x4000201E, hashKey.Length, hashKey);
            if (!sta) return false;

            sta = Read(0x4000203E, 1, out byte[] data);
            if (!(sta && data != null) || !(data.Length == 1)) return false;

            data[0] |= 0x01;
            return Write(0x4000203E, 1, data);
        }

        /// <summary>
        /// Challenge-response sequence: fetch the 32-byte challenge, sign it with privateKey,
        /// derive the matching public key and send both. A signature or key other than 64 bytes
        /// stops before anything is sent.
        /// </summary>
        public bool GetRoot(byte[] privateKey)
        {
            bool sta = false;
            sta = AuthChallenge(out byte[] data);
            if (!(sta && data != null) || !(data.Length == 32)) return false;

            byte[] signature = GetSignData(privateKey, data);
            byte[] publickey = GetPublicKey(privateKey);
            if (signature.Length != 64 || publickey.Length != 64) return false;

            return AuthResponse(signature, publickey);
        }

        /// <summary>
        /// ORs 0x04 into the same control byte that EfuseSecureCtrl and SWDCtrl edit, keeping its
        /// other bits.
        /// </summary>
        private bool SecureBootEnable()
        {
            bool sta = false;

            sta = Read(0x4000203E, 1, out byte[] data);

            if (!(sta && data != null) || !(data.Length == 1)) return false;

            data[0] |= 0x04;

            // SECURE_ENABLE
            return Write(0x4000203E, 1, data);
        }

        /// <summary>
        /// Parses the file, merges adjacent records, then handles them in order. Type 0 blocks are
        /// written at their own Address without any erase and checked once by SHA-256, type 1
        /// returns true with an empty msg, and other types are skipped. Without a type 1 record,
        /// the result is that of the last data block, or false when none ran; the first failing
        /// block stops the run.
        /// </summary>
        public bool WriteHexFile(string file, ref uint address, out string msg)
        {
            address = 0x00;

            msg = string.Empty;
            bool sta = false;

            List<HexRecord> data = HexFileParser.Parse(file);
            if (data != null)
            {
                List<HexRecord> data_comb = HexFileParser.MergeContinuousBlocks(data);

                for (int i = 0; i < data_comb.Count; i++)
                {
                    switch (data_comb[i].RecordType)
                    {
                        case 4: //向高16位地址偏移
                            // Only a first merged record with exactly two data bytes sets address:
                            // bytes 0x00 and 0x40 give 0x00400000. The value is only handed back
                            // to the caller; the writes use each record's Address.
                            if (i == 0 && data_comb[i].Data.Length == 2) address = (uint)((data_comb[i].Data[0] << 24) | (data_comb[i].Data[1] << 16));
                            break;

                        case 0: //写数据
                            sta = Write(data_comb[i].Address, (int)data_comb[i].DataLength, data_comb[i].Data, "HEX");
                            if (sta)
                            {
                                msg = isChinese ? "烧录HEX成功!" : "Download HEX successful!";
                            }
                            else
                            {
                                msg = isChinese ? "烧录HEX失败!" : "Download HEX failed!";
                                return false;
                            }

                            SHA256 mySHA256 = SHA256.Create();
                            byte[] HashValue = mySHA256.ComputeHash(data_comb[i].Data);

                            sta = Verify(VERIFY_TYPE.SHA256, data_comb[i].Address, (int)data_comb[i].DataLength, HashValue);
                            if (sta)
                            {
                                msg = isChinese ? "校验HEX成功!" : "Verify HEX successful!";
                            }
                            else
                            {
                                msg = isChinese ? "校验HEX失败!" : "Verify HEX failed!";
                                return false;
                            }
                            break;

                        case 1:
                            msg = string.Empty;
                            return true;
                    }
                }
            }
            else
            {
                sta = false;
                msg = (isChinese ? "读取文件失败！" : "Initialization failed!") + "Path: " + file;
            }

            return sta;
        }

        /// <summary>
        /// Two erases counted as two steps: FlashSize minus 8192 bytes from 0x00402000, then the
        /// single sector at 0x00401000 with a 25 s timeout. The second runs only if the first
        /// succeeds. FlashSize must come from GetInfo; with 524288, the first erase asks for 516096
        /// bytes, exactly 126 sectors.
        /// </summary>
        public bool InnerErase(out string msg)
        {
            if (MaxStep == 0) MaxStep = 2;

            msg = string.Empty;

            if (!sPort.IsOpen)
            {
                msg = isChinese ? "串口未打开!" : "The serial port is not open!";
                return false;
            }

            ShowProcInfo(isChinese ? "擦除内部Flash中..." : "Internal flash Erasing...");
            bool sta = EraseFlashEx(ERASE_TYPE.SECTOR_4K, 0x00402000, (uint)(FlashSize - 8192), 15000);
            if (sta)
            {
                msg = isChinese ? "擦除内部Flash成功!" : "Erase internal Flash successful!";
            }
            else
            {
                msg = isChinese ? "擦除内部Flash失败!" : "Erasing internal Flash failed!";
            }

            CurStep++;

            ShowProcInfo(msg);

            if (!sta) return false;

            ShowProcInfo(isChinese ? "擦除内部Flash中..." : "Internal Flash Erasing...");
            sta = EraseFlashEx(ERASE_TYPE.SECTOR_4K, 0x00401000, 4096, 25000);
            if (sta)
            {
                msg = isChinese ? "擦除内部Flash成功!" : "Erase internal Flash successful!";
            }
            else
            {
                msg = isChinese ? "擦除内部Flash失败!" : "Erasing internal Flash failed!";
            }

            CurStep++;

            ShowProcInfo(msg);

            return sta;
        }

        /// <summary>
        /// 擦除外部Flash
        /// </summary>
        /// <param name="size">擦除外部Falsh的大小</param>
        /// <param name="msg">擦除返回的提示信息</param>
        /// <returns>true:成功 false:失败</returns>
        public bool OuterErase(uint size, out string msg)
        {
            // One erase from EXFLASH_BASE with the size rounded up to 4K sectors, counted as one
            // step; the size comes from the caller, not from FlashSize.
            if (MaxStep == 0) MaxStep = 2;

            msg = string.Empty;

            if (!sPort.IsOpen)
            {
                msg = isChinese ? "串口未打开!" : "The serial port is not open!";
                return false;
            }

            ShowProcInfo(isChinese ? "擦除外部Flash中..." : "External Flash Erasing...");
            bool sta = EraseFlashEx(ERASE_TYPE.SECTOR_4K, (uint)GLOBAL_ADDR.EXFLASH_BASE, size, 15000);
            if (sta)
            {
                msg = isChinese ? "擦除外部Flash成功!" : "Erase external Flash successful!";
            }
            else
            {
                msg = isChinese ? "擦除外部Flash失败!" : "Erasing external Flash failed!";
            }

            CurStep++;

            ShowProcInfo(msg);

            return sta;
        }

       

        /// <summary>
        ///  烧录文件FLASH
        /// </summary>
        /// <param name="filepath">文件路径</param>
        /// <param name="address">烧录FLASH地址</param>
        /// <param name="msg">返回打印信息</param>
        /// <param name="isErase">false不进行擦除操作</param>
        /// <returns>true:成功 false:失败</returns>
        public bool WriteFile(string filepath, uint address, out string msg, bool isErase = true)
        {
            // A path without a root is appended to App.BaseDirectory by plain concatenation, and
            // an address of 0 is replaced by any load address FirmwareFile.ReadFile reports. The
            // range is erased only for addresses strictly between INFLASH_BASE and RAM_BASE, and
            // only when isErase is set. The image is then written in blocks and checked by SHA-256
            // up to three times, resending only the verify request, not the data.
            msg = string.Empty;

            string path = filepath;
            if (!string.IsNullOrEmpty(path) && string.IsNullOrEmpty(Path.GetPathRoot(path)))//相对路径
                path = App.BaseDirectory + path;
            
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                msg = isChinese? "文件路径不存在！Path:" + filepath : "The file path does not exist! Path:" + filepath;
                return false;
            }

            byte[] buff = null;
            uint loadAddress = 0;
            string loadedPath = string.Empty;
            bool sta = false;

            // A null result stops the method before anything is sent to the device.
            buff = FirmwareFile.ReadFile(path, ref loadAddress, ref loadedPath);
            if (buff == null)
            {
                msg = isChinese ? $"加载{filepath}文件失败。" : $"Failed to load {filepath} file.";
                return false;
            }
            if ( address == 0 && loadAddress!= 0 )
                address = loadAddress;

            msg = isChinese? $"加载{filepath}文件成功。len:{buff.Length}":$"Successfully loaded {filepath} file.len:{buff.Length}";
            ShowProcInfo(msg);

            // & on two bools gives the same result as &&, but both sides are evaluated.
            if ((address < (uint)GLOBAL_ADDR.RAM_BASE && address > (uint)GLOBAL_ADDR.INFLASH_BASE) & isErase)
            {
                sta = EraseFlashEx(ERASE_TYPE.SECTOR_4K, address, (uint)buff.Length);
                if (sta)
                {
                    msg = isChinese ? "擦除Flash成功!" : "Erase Flash successful!";
                }
                else
                {
                    msg = isChinese ? "擦除Flash失败!" : "Erase Flash failed!";
                    return false;
                }
            }

            sta = Write(address, buff.Length, buff);

            if (sta)
            {
                msg = isChinese ? "烧录Flash成功!" : "Download Flash successful!";
            }
            else
            {
                msg = isChinese ? "烧录Flash失败!" : "Download Flash failed!";
                return false;
            }

            SHA256 mySHA256 = SHA256.Create();
            byte[] HashValue = mySHA256.ComputeHash(buff);

            // Each retry asks the device to hash the range again; only the Chinese failure text
            // carries the expected hash.
            for (int i = 0; i < 3; i++)
            {
                sta = Verify(VERIFY_TYPE.SHA256, address, buff.Length, HashValue);
                if (sta)
                {
                    msg = isChinese ? "校验成功!" : "Verify Flash successful!";
                    OnLog?.Invoke(msg);
                    ShowProcInfo(msg);
                    return true;
                }
                
                msg = isChinese ? "校验失败!verifydata:" + BitConverter.ToString(HashValue) : "Verify Flash failed!";
                OnLog?.Invoke(msg);
                ShowProcInfo(msg);
                if (i == 2) return false;
            }           
            return true;
        }

        /// <summary>
        /// Same load, erase and write steps as the overload that takes address by value, but a load
        /// address taken from the file is passed back through address. The SHA-256 check runs once,
        /// with no OnLog or progress report.
        /// </summary>
        public bool WriteFile(string filepath, ref uint address, out string msg, bool isErase = true)
        {
            msg = string.Empty;

            string path = filepath;
            if (!string.IsNullOrEmpty(path) && string.IsNullOrEmpty(Path.GetPathRoot(path)))//相对路径
                path = App.BaseDirectory + path;

            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                msg = isChinese? "文件路径不存在！Path:" + filepath : "The file path does not exist! Path:" + filepath;
                return false;
            }

            byte[] buff = null;
            uint loadAddress = 0;
            string loadedPath = string.Empty;
            bool sta = false;

            buff = FirmwareFile.ReadFile(path, ref loadAddress, ref loadedPath);
            if (buff == null)
            {
                msg = isChinese ? $"加载{filepath}文件失败。" : $"Failed to load {filepath} file.";
                return false;
            }
            if ( address == 0 && loadAddress!= 0 )
                address = loadAddress;

            msg = isChinese? $"加载{filepath}文件成功。len:{buff.Length}":$"Successfully loaded {filepath} file.len:{buff.Length}";
            ShowProcInfo(msg);

            if ((address < (uint)GLOBAL_ADDR.RAM_BASE && address > (uint)GLOBAL_ADDR.INFLASH_BASE) & isErase)
            {
                sta = EraseFlashEx(ERASE_TYPE.SECTOR_4K, address, (uint)buff.Length);
                if (sta)
                {
                    msg = isChinese ? "擦除Flash成功!" : "Erase Flash successful!";
                }
                else
                {
                    msg = isChinese ? "擦除Flash失败!" : "Erase Flash failed!";
                    return false;
                }
            }

            sta = Write(address, buff.Length, buff);

            if (sta)
            {
                msg = isChinese ? "烧录Flash成功!" : "Download Flash successful!";
            }
            else
            {
                msg = isChinese ? "烧录Flash失败!" : "Download Flash failed!";
                return false;
            }

            SHA256 mySHA256 = SHA256.Create();
            byte[] HashValue = mySHA256.ComputeHash(buff);

            sta = Verify(VERIFY_TYPE.SHA256, address, buff.Length, HashValue);
            if (sta)
            {
                msg = isChinese ? "校验成功!" : "Verify Flash successful!";
            }
            else
            {
                msg = isChinese ? "校验失败!" : "Verify Flash failed!";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Follows WriteFile, but after erasing it patches a six-byte Bluetooth address into the
        /// buffer. The hash is taken from the patched buffer, so the verify compares against what
        /// was written. A MAC that is null or not six bytes, or a buffer that is too short, leaves
        /// the buffer unpatched.
        /// </summary>
        public bool WriteConfigFile(string filepath, uint address, byte[] bluetoothAddrInfo, out string msg, bool isErase = true)
        {
            msg = string.Empty;

            string path = filepath;
            if (!string.IsNullOrEmpty(path) && string.IsNullOrEmpty(Path.GetPathRoot(path)))//相对路径
                path = App.BaseDirectory + path;
           
            if(string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                msg = isChinese? "文件路径不存在！Path:" + filepath : "The file path does not exist! Path:" + filepath;
                return false;
            }

            byte[] buff = null;
            uint loadAddress = 0;
            string loadedPath = string.Empty;
            bool sta = false;

            buff = FirmwareFile.ReadFile(path, ref loadAddress, ref loadedPath);
            if (buff == null)
            {
                msg = isChinese ? $"加载{filepath}文件失败。" : $"Failed to load {filepath} file.";
                return false;
            }

            if ( address == 0 && loadAddress!= 0 )
                address = loadAddress;

            msg = isChinese? $"加载{filepath}文件成功。len:{buff.Length}":$"Successfully loaded {filepath} file.len:{buff.Length}";
            ShowProcInfo(msg);

            if ((address < (uint)GLOBAL_ADDR.RAM_BASE && address > (uint)GLOBAL_ADDR.INFLASH_BASE) & isErase)
            {
                sta = EraseFlashEx(ERASE_TYPE.SECTOR_4K, address, (uint)buff.Length);
                if (sta)
                {
                    msg = isChinese ? "擦除Flash成功!" : "Erase Flash successful!";
                }
                else
                {
                    msg = isChinese ? "擦除Flash失败!" : "Erase Flash failed!";
                    return false;
                }
            }

            // The MAC is written at offset 8451 with its six bytes reversed. The buffer must hold
            // at least 8457 bytes.
            const int btMacPos = 8440 + 11;

            if (bluetoothAddrInfo != null && bluetoothAddrInfo.Length == 6)
            {
                if (buff.Length >= btMacPos + 6)
                {
                    byte[] t_btAddr = new byte[6];
                    Array.Copy(bluetoothAddrInfo, 0, t_btAddr, 0, bluetoothAddrInfo.Length);
                    Array.Reverse(t_btAddr, 0, t_btAddr.Length);
                    Array.Copy(t_btAddr, 0, buff, btMacPos, t_btAddr.Length);
                }
            }

            sta = Write(address, buff.Length, buff);
            if (sta)
            {
                msg = isChinese ? "烧录Flash成功!" : "Download Flash successful!";
            }
            else
            {
                msg = isChinese ? "烧录Flash失败!" : "Download Flash failed!";
                return false;
            }

            // 校验数据
            SHA256 mySHA256 = SHA256.Create();
            byte[] HashValue = mySHA256.ComputeHash(buff);

            for (int i = 0; i < 3; i++)
            {
                sta = Verify(VERIFY_TYPE.SHA256, address, buff.Length, HashValue);
                if (sta)
                {
                    msg = isChinese ? "校验成功!" : "Verify Flash successful!";
                    OnLog?.Invoke(msg);
                    ShowProcInfo(msg);
                    return true;
                }

                msg = isChinese ? "校验失败!verifydata:" + BitConverter.ToString(HashValue) : "Verify Flash failed!";
                OnLog?.Invoke(msg);
                ShowProcInfo(msg);
                if (i == 2) return false;
            }
            return true;
        }

        /// <summary>
        /// Writes a copy of chip.cfg_data_buff, so the chip's buffer stays untouched, with the same
        /// MAC patch and verify retries as the file version. The target is the last 16 KB of
        /// internal flash: a FlashSize of 0x80000 gives INFLASH_BASE + 0x7C000. Unlike the file
        /// version, a buffer shorter than 8457 bytes makes the MAC copy throw.
        /// </summary>
        public bool WriteConfigFile(byte[] bluetoothAddrInfo, out string msg, bool isErase = true)
        {
            const int btMacPos = 8440 + 11;
            bool sta = false;

            msg = string.Empty;
            byte[] buff = new byte[chip.cfg_data_buff.Length];
            Array.Copy(chip.cfg_data_buff, buff, buff.Length);

            uint address = (uint)((int)GLOBAL_ADDR.INFLASH_BASE + (FlashSize - 0x00004000));

            if (bluetoothAddrInfo != null && bluetoothAddrInfo.Length == 6)
            {
                byte[] t_btAddr = new byte[6];
                Array.Copy(bluetoothAddrInfo, 0, t_btAddr, 0, bluetoothAddrInfo.Length);
                Array.Reverse(t_btAddr, 0, t_btAddr.Length);
                Array.Copy(t_btAddr, 0, buff, btMacPos, t_btAddr.Length);
            }

            // The erase covers the buffer length rounded up to 4K sectors, but only when the
            // computed address passes the internal-flash range test.
            if ((address < (uint)GLOBAL_ADDR.RAM_BASE && address > (uint)GLOBAL_ADDR.INFLASH_BASE) & isErase)
            {
                sta = EraseFlashEx(ERASE_TYPE.SECTOR_4K, address, (uint)buff.Length);
                if (sta)
                {
                    msg = isChinese ? "擦除CFG成功!" : "Erase CFG successful!";
                }
                else
                {
                    msg = isChinese ? "擦除CFG失败!" : "Erase CFG failed!";
                    return false;
                }
            }

            sta = Write(address, buff.Length, buff);
            if (sta)
            {
                msg = isChinese ? "烧录CFG成功!" : "Download CFG successful!";
            }
            else
            {
                msg = isChinese ? "烧录CFG失败!" : "Download CFG failed!";
                return false;
            }

            SHA256 mySHA256 = SHA256.Create();
            byte[] HashValue = mySHA256.ComputeHash(buff);

            for (int i = 0; i < 3; i++)
            {
                sta = Verify(VERIFY_TYPE.SHA256, address, buff.Length, HashValue);
                if (sta)
                {
                    msg = isChinese ? "校验CFG成功!" : "Verify CFG successful!";
                    OnLog?.Invoke(msg);
                    ShowProcInfo(msg);
                    return true;
                }

                msg = isChinese ? "校验CFG失败!verifydata:" + BitConverter.ToString(HashValue) : "Verify Flash failed!";
                OnLog?.Invoke(msg);
                ShowProcInfo(msg);
                if (i == 2) return false;
            }
            return true;
        }
    }
}

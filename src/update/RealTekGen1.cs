/*
 * Updates a hub's PD and scalar firmware in process through an RsHub ManagedConductor; the builder
 * configures it through the setters before use. Each entry point (FWUpdate, Rtk_TBT_Scalar_Update,
 * GetVendorPDVersion) first calls Create_Rtk_Conductor. That call loads the library, applies the
 * flash, I2C and GPIO settings, picks the matching device and stores its instance in _rtkDevInst.
 * A full update writes PD first, reporting progress 0–20, then the scalar: it opens the device
 * over I2C, enters ISP mode, lifts write protection, erases and writes flash bank by bank, then
 * switches back to normal mode. The conductor lives until WindowClose releases it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ValleTo.helper;
using RsHub;

namespace ValleTo.update
{
    /// <summary>
    /// Gen 1
    /// </summary>
    internal class RealTekGen1 : Updater
    {
        /// <summary>
        /// Device instance chosen by Rtk_PrepareFWUpdate and later passed to Rtk_OpenI2CDevice; 0
        /// means no matching device was found.
        /// </summary>
        private uint _rtkDevInst;
        /// <summary>
        /// Created on first use by Create_Rtk_Conductor and reused by every later call; WindowClose
        /// releases it.
        /// </summary>
        private ManagedConductor rtkConductor;
        
        /// <summary>
        /// These settings keep their defaults until the builder overwrites them from the JSON
        /// model; ScalerStartBank both offsets the written banks and caps how many banks the image
        /// may need.
        /// </summary>
        public int ScalerStartBank{ get; private set; } = 32;
        /// <summary>
        /// Six hex digits, split into three bytes after writing; for example "A1B2C3" becomes 0xA1,
        /// 0xB2 and 0xC3 for SwitchMode.
        /// </summary>
        public string ScalerFlagAddress{ get; private set; } = "20F8FE";
        /// <summary>
        /// Only the value 4 switches the conductor to 4-byte flash addressing; any other value
        /// leaves the conductor's default.
        /// </summary>
        public int FlashByte{ get; private set; } = 3;
        /// <summary>
        /// Matched case-insensitively against 100K, 200K, 400K, 600K and 800K; any other text
        /// leaves the conductor's I2C speed unset.
        /// </summary>
        public string IspSpeed{ get; private set; } = "100K";
        /// <summary>
        /// Passed unchanged to SetGPIOIndex during device preparation.
        /// </summary>
        public int PDGpio{ get; private set; } = -1;
        public bool PDGpioConfig { get; private set; }
        /// <summary>
        /// PinShare and GpoValue are handed to HWWriteProtectionDisable just before the scalar is
        /// written.
        /// </summary>
        public int PinShare { get; private set; }
        public int GpoValue { get; private set; }

        public RealTekGen1(MainWindow w) : base(w)
        {
        }

        public void SetScalerStartBank(int bank)
        {
            ScalerStartBank = bank;
        }

        public void SetScalerFlagAddress(string addr)
        {
            ScalerFlagAddress = addr;
        }

        public void SetFlashByte(int flash)
        {
            FlashByte = flash;
        }

        public void SetIspSpeed(string speed)
        {
            IspSpeed = speed;
        }

        public void SetPdGpio(int gpio)
        {
            PDGpio = gpio;
        }

        public void SetPinShare(int pin)
        {
            PinShare = pin;
        }

        public void SetGpoValue(int value)
        {
            GpoValue = value;
        }

        public void SetPdGpioConfig(bool config)
        {
            PDGpioConfig = config;
        }
        
        /// <summary>
        /// The null check covers a window closed before any call created the conductor.
        /// </summary>
        public override void WindowClose()
        {
            if (rtkConductor != null)
            {
                rtkConductor.Release();
            }
        }

        /// <summary>
        /// Runs synchronously despite being async; an empty string is stored when the version could
        /// not be read.
        /// </summary>
        public override async Task GetVendorPDVersion()
        {
            PDVersion = Rtk_GetPDVersion();
        }
        
        public override async Task FWUpdate()
        {
            await Rtk_FWUpdate_MainEntry();
        }

        /// <summary>
        /// PD runs first and the scalar only if PD succeeded, because both calls sit in one
        /// if/else-if chain; each step returns true when it has nothing new to write.
        /// </summary>
        private async Task<bool> Rtk_FWUpdate_MainEntry()
        {
            bool result = false;
            try
            {
                if (Create_Rtk_Conductor())
                {
                    if (!(result = await Rtk_UpdatePD()))
                    {
                        Log.Error("Rtk_UpdatePD failed");
                    }
                    else if (!(result = await Rtk_UpdateScalar()))
                    {
                        Log.Error("Rtk_UpdateScalar failed");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Rtk_FWUpdate exception: " + ex.Message);
            }

            // The failure warning goes through the dispatcher because after the awaits this method
            // may continue on a non-UI thread.
            if (!result)
            {
                Window.Dispatcher.Invoke(new Action(() =>
                {
                    Window.WarningPage(2, CultureHelper.Translate("USB_Cable_Disconnect"), MainWindow.ErrorState.Close);
                }));
                Log.Debug("FW Update fail");
                
                return result;
            }
                
            // Waits 5 seconds before finishing; the conductor is reset only when a new scalar was
            // actually written, and then the success UI is shown.
            await Task.Delay(5000);

            if (HasNewScalar)
            {
                rtkConductor.Reset();
            }

            Window.UpdateSucessUIHandle();
            Log.Debug("FW Update Sucess");

            return result;
        }
        
        /// <summary>
        /// Scalar-only path that writes no PD and shows no UI; on success it waits 5 seconds and
        /// calls ResetAll rather than Reset.
        /// </summary>
        protected async Task<bool> Rtk_TBT_Scalar_Update()
        {
            bool result = false;

            try
            {
                if (Create_Rtk_Conductor())
                {
                    if (!(result = await Rtk_UpdateScalar()))
                    {
                        Log.Error("Rtk_UpdateScalar failed");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Rtk_FWUpdate exception: " + ex.Message);
            }     

            if (result)
            {
                await Task.Delay(5000);
                rtkConductor.ResetAll();
            }
            return result;
        }
        
        /// <summary>
        /// Returns the PD version as a decimal string, for example "261" for a raw value of 0x0105,
        /// or an empty string when setup, the read or anything else fails.
        /// </summary>
        public string Rtk_GetPDVersion()
        {
            string result = "";

            try
            {
                if (Create_Rtk_Conductor())
                {
                    ushort pdVersion = 0;
                    if (!rtkConductor.GetPDVersion(false, string.Empty, out pdVersion))
                    {
                        Log.Error("rtkConductor.GetPDVersion failed.");
                    }
                    else
                    {
                        result = pdVersion.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Rtk_GetPDVersion exception: " + ex.Message);
            }

            return result;
        }
        
        /// <summary>
        /// The PD step owns the first 20 percent of progress (base 0, weight 0.2) and reports 20
        /// either when done or when there is nothing new to write.
        /// </summary>
        private async Task<bool> Rtk_UpdatePD()
        {
            int iRet = 0;
            
            Log.Debug("Update PD path " + FilePathPD);
            TskCBHelper.PrgsBase = 0;
            TskCBHelper.PrgsPropotion = 0.2f;

            if (!HasNewPD)
            {
                TskCBHelper.IPrgs.Report(20);
                return true;
            }

            Log.Debug("Continue conductor's update()");
            if (TskCBHelper.IPrgs != null)
            {
                TskCBHelper.IPrgs.Report(0);
            }

            // UpdatePD blocks, so it runs on a worker thread; the conductor reports progress
            // through TskCBHelper's native callback pointer.
            await Task.Run(() =>
            {
                Log.Debug("[Conductor call update]");
                iRet = rtkConductor.UpdatePD(FilePathPD, TskCBHelper.ptr_OnProgressUpdate);
            });

            // A positive code is a failure; 0 succeeds; a negative code fails unless
            // Config.Ft_DbgIgnrPDFail is set, which turns it into 0.
            if (iRet > 0)
            {
                Log.Error(string.Format("Rtk_PDUpdate failed, iRet:{0}", iRet));
            }
            else
            {
                if (Config.Ft_DbgIgnrPDFail)
                {
                    Log.Info(string.Format("Ft_DbgIgnrPDFail: {0}", Config.Ft_DbgIgnrPDFail));
                    iRet = 0;
                }

                if (iRet == 0)
                {
                    TskCBHelper.IPrgs.Report(20);
                }
            }

            return (iRet == 0) ? true : false;
        }

        /// <summary>
        /// Needs _rtkDevInst from Create_Rtk_Conductor; when HasNewScalar is false the step counts
        /// as success without ever opening the device.
        /// </summary>
        private async Task<bool> Rtk_UpdateScalar()
        {
            bool result = false;

            Log.Debug("Update Scalar path " + FilePathScalar);
            if (!HasNewScalar)
            {
                Log.Debug(" ScalarDevVersion:" + Window.FWVersion + " > ScalarBinVersion: " + Window.ServerVersionScalar + ", No need update");
                result = true;
            }
            else if (!Rtk_OpenI2CDevice(_rtkDevInst))
            {
                Log.Debug("Rtk_OpenI2CDevice fail!");
                result = false;
            }
            else
            {
                // Scalar progress starts from the 20 reported by the PD step and takes the
                // remaining 0.8 weight.
                TskCBHelper.PrgsBase = 20;
                TskCBHelper.PrgsPropotion = 0.8f;

                // Flash writing blocks, so it runs on a worker thread; result is read only after
                // the await completes.
                await Task.Run(() =>
                {
                    Log.Debug("[Conductor call update]");
                    result = WriteDataToFlash();
                });
            }

            if(!result)
            {
                Log.Debug("FW Update fail");
                return result;
            }

            Log.Debug("FW Update Sucess");
            return result;
        }

        /// <summary>
        /// Runs before every device operation, so the library is loaded and the device searched
        /// again each time; any failure returns false instead of throwing.
        /// </summary>
        private bool Create_Rtk_Conductor()
        {
            try
            {
                if (rtkConductor == null)
                {
                    rtkConductor = new();
                }

                if (rtkConductor.LoadRTKLib(false) == false)
                {
                    Log.Error("LoadRTKLib failed");
                    return false;
                }

                // A zero instance means no device matched the configured IDs.
                _rtkDevInst = Rtk_PrepareFWUpdate();
                if (_rtkDevInst == 0)
                {
                    Log.Error("Rtk_PrepareFWUpdate failed");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Rtk_FWUpdate exception: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The configuration calls come before SearchDevice, so the search and the later I2C work
        /// use the configured flash width, speed and GPIO.
        /// </summary>
        private uint Rtk_PrepareFWUpdate()
        {
            uint result = 0;

            rtkConductor.SetControlMethod(4);

            Log.Debug("scan supported usb hub");
            if (FlashByte == 4)
            {
                rtkConductor.SetIs4ByteFlash(true);
            }

            switch (IspSpeed.ToUpper())
            {
                case "100K": rtkConductor.SetI2CSpeedType(0); break;
                case "200K": rtkConductor.SetI2CSpeedType(1); break;
                case "400K": rtkConductor.SetI2CSpeedType(2); break;
                case "600K": rtkConductor.SetI2CSpeedType(3); break;
                case "800K": rtkConductor.SetI2CSpeedType(4); break;
            }

            // Set GPIO for PD control 
            rtkConductor.SetGPIOIndex(PDGpio);
            int devNumber = 0;
            string[] devIds;
            uint[] devInst;

            // devNumber bounds the loop over both parallel arrays; the first device whose PID
            // appears in Config.GetJsonDeviceId wins.
            if (rtkConductor.SearchDevice(out devIds, out devInst, out devNumber))
            {
                try
                {
                    string[] deviceIDs = Config.GetJsonDeviceId();
                    for (int i = 0; i < devNumber; i++)
                    {
                        string deviceId = devIds[i];
                        if (string.IsNullOrEmpty(deviceId))
                        {
                            Log.Error($"Dev ID {i} is null");
                            continue;
                        }
                        // Find PID from each device ID:
                        int pidStart = deviceId.IndexOf("&PID_") + 5;
                        // Takes the four characters after "&PID_", for example "ABCD" from
                        // "USB\VID_1234&PID_ABCD\5"; a shorter id makes Substring throw, which the
                        // catch below logs, and result stays 0.
                        string pid = deviceId.Substring(pidStart, 4);
                        if (Array.Exists(deviceIDs, id => id == pid))
                        {
                            // A match whose PID differs from the one the window currently shows
                            // refreshes the firmware info for that PID first.
                            if(!Window.DeviceID.Equals(pid))
                            {
                                Window.CheckfwInfo(pid);
                            }
                            result = devInst[i];
                            // Tells the conductor which hub instance later calls act on.
                            rtkConductor.SetDeviceId(result); //set Dev instance to find the target hub
                            Log.Debug($"Find match devInst :{result}");
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug("Check all fw Info Exception:" + ex.Message);
                }
            }
            else
            {
                Log.Debug("RTK SearchDevice fail");
            }

            if (result == 0)
            {
                Log.Debug("CheckfwInfo for Search device fail");
            }

            return result;
        }

        /// <summary>
        /// Window.DeviceID must be hex text, or Int32.Parse throws before the device is touched and
        /// the caller's catch ends the update.
        /// </summary>
        private bool Rtk_OpenI2CDevice(uint devInst)
        {
            int productID = Int32.Parse(Window.DeviceID, System.Globalization.NumberStyles.HexNumber);
            //Open Device
            int ret = rtkConductor.OpenDevice(devInst);

            // OpenDevice returns 1 for an I2C configuration failure and 2 for a hub open failure;
            // every other value is taken as success.
            if (ret == 1)
            {
                Log.Debug("fn_RH_I2CConfig fail");
                return false;
            }
            else if (ret == 2)
            {
                Log.Debug("fn_RH_OpenHub fail");
                return false;
            }

            Log.Debug("RTK OpenDevice success");

            // Order matters: ISP mode comes first, then defaults, then hardware and software write
            // protection are lifted so that the erase and write in WriteDataToFlash can succeed.
            if (rtkConductor.EnterISP() == false)
            {
                Log.Debug("EnterISP fail");
                return false;
            }
            rtkConductor.SetDefaultValue();
            rtkConductor.HWWriteProtectionDisable(PinShare, GpoValue);
            if (rtkConductor.SWWriteProtection(false) == false)
            {
                Log.Debug("Disable SW WriteProtection fail");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the scalar image bank by bank, erasing each bank and then filling it in
        /// WriteToFlashLength chunks. At the end it sets the scalar flag and turns software write
        /// protection back on. Any erase or write failure returns false at once, leaving protection
        /// off.
        /// </summary>
        private bool WriteDataToFlash()
        {
            using var fs = new FileStream(FilePathScalar, FileMode.Open, FileAccess.Read);
            fs.Seek(0, SeekOrigin.Begin);
            long fwSize = fs.Length;
            // Ceiling division: a 100000-byte file with 65536-byte banks needs (100000 + 65535) /
            // 65536 = 2 banks.
            long needBankCount = (fwSize + Config.BankLength - 1) / Config.BankLength;
            int totalWritten = 0;
            int hasRead = 0;
            byte[] RTKdata = new byte[Config.WriteToFlashLength];
            int startBankIndex = ScalerStartBank;

            Log.Debug($"Start Write Data To Flash begin bank index:{startBankIndex} needBankCount:{needBankCount}");

            TskCBHelper.PrgsBase = 20;
            TskCBHelper.PrgsPropotion = 0.8f;

            // Images that need more banks than ScalerStartBank are refused before anything is
            // erased.
            if (needBankCount > startBankIndex)
            {
                Log.Debug("Bin file not for this device");
                fs.Close();
                return false;
            }

            // Bank indexes run from BootBeginBank + ScalerStartBank up to, but not including,
            // ScalerStartBank + needBankCount.
            for (int i = Config.BootBeginBank + startBankIndex; i < (needBankCount + startBankIndex); i++)
            {
                if (!rtkConductor.BankErase(i))
                {
                    Log.Debug($"Bank{i} Erase fail");
                    fs.Close();
                    return false;
                }

                long fwRestBytes = fwSize - totalWritten;
                Log.Debug($"fwSize: {fwSize} totalWritten: {totalWritten} balance: {fwRestBytes}");

                int writeCountPerBank = 0;
                // A full bank takes BankLength / WriteToFlashLength chunks, and the last bank
                // takes the remaining bytes divided by the chunk size, rounded up. For example,
                // 34464 bytes in 4096-byte chunks gives 9 writes.
                if (fwRestBytes > Config.BankLength)
                {
                    writeCountPerBank = (Config.BankLength / Config.WriteToFlashLength);
                }
                else
                {
                    writeCountPerBank = (int)(fwRestBytes + Config.WriteToFlashLength - 1) / Config.WriteToFlashLength;
                }

                Log.Debug($"writeCountPerBank: {writeCountPerBank}");
                for (int j = 0; j < writeCountPerBank; j++)
                {
                    hasRead = fs.Read(RTKdata, 0, Config.WriteToFlashLength);
                    // Chunk index j is passed as the address within bank i; totalWritten counts
                    // the bytes actually read, not the buffer size.
                    bool writeResult = rtkConductor.WriteData(i, j, 0, RTKdata);

                    Log.Debug($"write data to Bank{i} address{j} hasRead: {hasRead}");

                    if (!writeResult)
                    {
                        Log.Debug($"write data to Bank{i} address{j} fail");
                        fs.Close();
                        return false;
                    }

                    totalWritten += hasRead;

                    // Percent of the file written; at exactly 85 the UI swaps the warning text for
                    // the updating text through the dispatcher, since this runs on a worker
                    // thread.
                    long progress = totalWritten * 100 / fwSize;
                    TskCBHelper.OnProgress((int)progress);
                    if (progress == 85)
                    {
                        Window.Dispatcher.Invoke(new Action(() =>
                        {
                            Window.Text_updating.Visibility = System.Windows.Visibility.Visible;
                            Window.Text_updating_warn.Visibility = System.Windows.Visibility.Collapsed;
                        }));
                    }
                }
            }

            Log.Debug("Write Data To Flash Finish");

            //Switch back to normal mode
            byte scalerFlag0 = byte.Parse(ScalerFlagAddress.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            byte scalerFlag1 = byte.Parse(ScalerFlagAddress.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            byte scalerFlag2 = byte.Parse(ScalerFlagAddress.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);

            // SwitchMode gets the three bytes parsed from ScalerFlagAddress two hex digits at a
            // time; an address shorter than six characters throws here, after all banks are
            // already written.
            rtkConductor.SwitchMode(true, scalerFlag0, scalerFlag1, scalerFlag2);

            //Software Write Protection
            rtkConductor.SWWriteProtection(true);

            fs.Close();

            return true;
        }
    }
}

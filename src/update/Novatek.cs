/*
 * Updates scaler firmware through the VIAHub VIAManagedConductor. FWUpdate creates the conductor,
 * finds the device and switches it into ISP mode, then starts a dedicated thread that writes the
 * image. WriteDataToFlashNova reads two tag bytes to tell which flash area is running, streams
 * FilePathScalar to flash in BulkSizeNova chunks while updating the window's progress, then
 * programs the boot-area chunk, cleans one page of the running area and turns block protection on.
 * The conductor field is shared by every step and replaced on each FWUpdate call.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ValleTo.helper;
using VIAHub;
using System.Management;

namespace ValleTo.update
{
    public class Novatek : Updater
    {
        /// <summary>
        /// The flash area found running; it decides which tag page is cleaned after the write.
        /// </summary>
        private enum ProgramArea
        {
            Top,
            Bottom
        };

        VIAManagedConductor novaConductor;
        public Novatek(MainWindow w) : base(w)
        {
           
        }

        #region Override Function
        /// <summary>
        /// Runs synchronously and returns once the write thread has started, so the returned Task
        /// does not track the flash write.
        /// </summary>
        public async override Task FWUpdate()
        {
            this.Nova_FWUpdate_MainEntry();
        }
        #endregion
        #region Private Function

        private void Nova_FWUpdate_MainEntry()
        {
            // A fresh conductor per update, used by the prepare step and by the write thread.
            this.novaConductor = new VIAHub.VIAManagedConductor();
            if (!Nova_PrepareFWUpdate())
            {
                base.Window.WarningPage(2, CultureHelper.Translate("USB_Cable_Disconnect"), MainWindow.ErrorState.Close);
                return;
            }
            Log.Debug("Nova Prepare FW Update success");
            // The write runs on its own thread; UI changes from it go through the window's
            // Dispatcher.
            Thread thread = new Thread(new ThreadStart(Nova_updateFW));
            thread.Start();
           
        }

        /// <summary>
        /// GetDevice must succeed before EnterISP is tried; either failure aborts with false.
        /// </summary>
        private bool Nova_PrepareFWUpdate()
        {
            if (!this.novaConductor.GetDevice())
            {
                Log.Debug("Novatek get device fail");
                return false;
            }

            if (!this.novaConductor.EnterISP())
            {
                Log.Debug("Novatek EnterISP fail");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Exceptions from the write count as failure; the device is Reset only after a successful
        /// write.
        /// </summary>
        private void Nova_updateFW()
        { 
         
            bool written;
            try
            {
                written = WriteDataToFlashNova();
            }
            catch (Exception e)
            {
                Log.Debug("Nova write flash error: " + e.Message);
                written = false;
            }
            if(!written)
            {
                base.Window.Dispatcher.Invoke(() =>
                {
                    base.Window.WarningPage(2, CultureHelper.Translate("USB_Cable_Disconnect"), MainWindow.ErrorState.Close);
                });
                
                Log.Debug("Nova FW Update fail");
            }
            else
            {
                base.Window.UpdateSucessUIHandle();
                this.novaConductor.Reset();
                Log.Debug("Nova FW Update Sucess");
            }            
        }

        private bool WriteDataToFlashNova()
        {
            
            this.novaConductor.SetExntend(0);
            uint writeAddr;
            ProgramArea nPArea;

            //get which area to write
            uint pageToRead = Config.NT68500TopTagValidOffset / 512u;
            // The tag offset is turned into a 512-byte page number, e.g. an offset of 4096 gives
            // page 8.
            byte topFlag = this.novaConductor.GetPage(pageToRead);
            Log.Debug($"topFlag ={topFlag}");
            pageToRead = Config.NT68500BottomTagValidOffset / 512u;
            byte bottomFlag = this.novaConductor.GetPage(pageToRead);
            Log.Debug($"bottomFlag ={bottomFlag}");

            // Four cases: top tag valid writes the bottom tag page; bottom valid writes the top;
            // both zero is treated as running on top; any other tag state writes the top page.
            if (topFlag == Config.TagValid)
            {
                uint readPageAddr = Config.NT68500BottomTagValidOffset / Config.PageSizeNova;
                writeAddr = Config.NT68500BottomTagValidPage;
                nPArea = ProgramArea.Top;
                Log.Debug("fw is running on top");
            }
            else if (bottomFlag == Config.TagValid)
            {
                uint readPageAddr = Config.NT68500TopTagValidOffset / Config.PageSizeNova;
                writeAddr = Config.NT68500TopTagValidPage;
                nPArea = ProgramArea.Bottom;
                Log.Debug("fw is running on bottom");
            }
            else if (topFlag == 0 && bottomFlag == 0)
            {
                uint readPageAddr = Config.NT68500BottomTagValidOffset / Config.PageSizeNova;
                writeAddr = Config.NT68500BottomTagValidPage;
                nPArea = ProgramArea.Top;
                Log.Debug("fw is running on page factory status");
            }
            else
            {
                uint readPageAddr = Config.NT68500TopTagValidOffset / Config.PageSizeNova;
                writeAddr = Config.NT68500TopTagValidPage;
                nPArea = ProgramArea.Bottom;
                Log.Debug("fw is invalid tag, force to update top");
            }

            //write data to flash
            this.novaConductor.SetExntend(0);

            using FileStream fs = new FileStream(this.FilePathScalar, FileMode.Open, FileAccess.Read);
            fs.Seek(0, SeekOrigin.Begin);
            Int64 fileLen = fs.Length;
            long len = 0;
            int readLen = 0;
            byte[] buf = new byte[Config.BulkSizeNova];
            // The chunk count rounds up, e.g. a 10000-byte file with 4096-byte chunks gives 2 full
            // chunks plus 1 partial, so 3 iterations.
            long remain = fileLen / Config.BulkSizeNova;
            if (fileLen % Config.BulkSizeNova != 0) remain++;
            Log.Debug("Start Write Data To Novatek Flash");
            for (int index = 0; index < remain; index++)
            {
                if ((fileLen - len) >= Config.BulkSizeNova)
                {
                    readLen = Config.BulkSizeNova;
                }
                else
                {
                    readLen = (int)(fileLen - len);
                    // A fresh zeroed buffer for the last, short chunk, so the unused tail sent
                    // with the full buffer is zeros rather than earlier data.
                    buf = new byte[Config.BulkSizeNova];
                }
                if (fs.Read(buf, 0, readLen) != readLen)
                {
                    fs.Close();
                    return false;
                }
                // Each chunk is programmed at its file offset, and the whole buffer is sent even
                // when fewer bytes were read.
                if (!this.novaConductor.BulkProgram(len, buf, false))
                {
                    Log.Debug("write data to Bulk" + index + " fail");
                    fs.Close();
                    return false;
                }
                len += readLen;
                // Integer percent of bytes written, e.g. 4096 of 10000 gives 40; the 85 check
                // below fires only if a chunk ends exactly there.
                base.Window.ProgressValue = (len * 100) / fileLen;
             
                if (base.Window.ProgressValue == 85)
                {
                    base.Window.Dispatcher.Invoke(() =>
                    {
                        base.Window.Text_updating.Visibility = Visibility.Visible;
                        base.Window.Text_updating_warn.Visibility = Visibility.Collapsed;
                    });
                }

            }
            this.novaConductor.SetExntend(0);
            Log.Debug("Write Data To Novatek Flash Finish");

            //clean boot area
            fs.Seek(Config.BootAreaAddrNova, SeekOrigin.Begin);
            // Re-reads one full chunk from the file at BootAreaAddrNova; a file too short to
            // supply it fails the update.
            if (fs.Read(buf, 0, Config.BulkSizeNova) != Config.BulkSizeNova )
            {
                Log.Debug("read boot area and write to flash read fail");
                fs.Close();
                return false;
            }
            
            // The boot-area chunk goes to writeAddr, the tag page chosen from the flags above,
            // with the flag argument set to true.
            if (!this.novaConductor.BulkProgram(writeAddr, buf, true))
            {
                Log.Debug("clean boot area fail");
                return false;
            }

            //get which area page to clean and clean one page
            long cleanPageAddr = 0;

            if (nPArea == ProgramArea.Top)
            {              
                // One less than a page below the running area's tag offset, e.g. an offset of 8191
                // with 4096-byte pages gives 4096.
                cleanPageAddr = Config.NT68500TopTagValidOffset - Config.PageSizeNova + 1u;
            }
            else
            {                
                cleanPageAddr = Config.NT68500BottomTagValidOffset - Config.PageSizeNova + 1u;
            }
            Log.Debug($"cleanPageAddr{cleanPageAddr}");
            this.novaConductor.CleanPage(cleanPageAddr);
            
            this.novaConductor.GetPageChecksum(cleanPageAddr);

            // Protection is turned on only after the data, boot chunk and page clean have all been
            // done.
            this.novaConductor.BlockProtect(true);
            
            fs.Close();

            return true;
        }

     #endregion

    }
}

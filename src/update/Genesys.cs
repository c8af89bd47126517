/*
 * Updates a hub and its scaler by unpacking a tool bundle for the current hub version, pointing
 * that bundle at the scaler image, and running its batch scripts through cmd.exe with redirected
 * output. FWUpdate takes hubVersion from the window's HUB text and hands off to
 * GL_FWUpdate_MainEntry, which prepares the tool folder and then runs one or two GL_updateFW
 * passes on worker threads. Results come back only as text lines that the output handlers parse to
 * set isHubupdated, isLeave and the window's progress and pages. WindowClose uses isLeave and
 * glProcess to decide whether a still-running tool must be killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

using ValleTo.helper;

namespace ValleTo.update
{
	public class Genesys : Updater
	{
		/// <summary>
		/// Folder the bundle unpacks into; the file checks, the ini or batch edits and the working
		/// directory of every pass all use it.
		/// </summary>
		private string toolPath = Config.ToolPath + @"GL\";

		private const string toolZipPath = @".\Lib\ZallaRoHubInfo";

		private const string batFile = "Update Scaler.bat";

		private const string exeFile = "GLHubUpdateToolCli.exe";

		private const string iniFile = "GLHub.ini";

		/// <summary>
		/// Text left after removing "GL" from the window's HUB value, e.g. "GL3" gives "3"; it
		/// picks the archive, the way the scaler path is set and how progress is scaled.
		/// </summary>
		private string hubVersion;

		private Process glProcess;

		/// <summary>
		/// False while a tool pass runs, true once MsgHandle has seen an outcome; WindowClose kills
		/// processes only while it is false.
		/// </summary>
		private bool isLeave;

		/// <summary>
		/// Set only by HubOutputDataReceived and checked after the hub pass to decide whether the
		/// scaler pass runs.
		/// </summary>
		private bool isHubupdated;
		public Genesys(MainWindow w) : base(w)
		{
		}

		/// <summary>
		/// GL_FWUpdate_MainEntry is async void, so this Task completes when that method reaches its
		/// first await, not when the update ends.
		/// </summary>
		public override async Task FWUpdate()
		{
			string str = base.Window.HUB;
			this.hubVersion = str.Replace("GL", string.Empty);
			this.GL_FWUpdate_MainEntry();
		}

		public override void WindowClose()
		{
			// glProcess is the cmd.exe host, so the CLI tool it launched is also found by process
			// name and killed separately.
			if (!this.isLeave && this.glProcess != null)
			{
				Log.Debug("force stop Genesys tool process");
				this.KillProcess(this.glProcess);
				Process[] processesByName = Process.GetProcessesByName("GLHubUpdateToolCli.exe".Replace(".exe", ""));
				for (int i = 0; i < (int)processesByName.Length; i++)
				{
					Log.Debug("also force stop Genesys tool child process");
					processesByName[i].Kill();
				}
			}
		}

		public async void GL_FWUpdate_MainEntry()
		{
			if (!this.GL_PrepareFWUpdate())
			{
				this.Window.WarningPage(2, CultureHelper.Translate("USB_Cable_Disconnect"), MainWindow.ErrorState.Close);
			}
			else
			{
				Log.Debug("GL Prepare FW Update success");
				// Only hub version "2" with a window FWVersion of 5 or lower updates the hub
				// first; "2" with "6" goes straight to the scaler pass. int.Parse throws on
				// non-numeric FWVersion.
				if (this.hubVersion != "2" || int.Parse(this.Window.FWVersion) > 5)
				{
					await Task.Run(() => this.GL_updateFW(false));
				}
				else
				{
					// update hub first
					await Task.Run(() => GL_updateFW(true));

					// GL_updateFW waits for the process and its redirected output to finish, so
					// the hub handler has already set or left this flag.
					if (isHubupdated)
					{
						// update scaler
						await Task.Run(() => GL_updateFW(false));
					}
					else
					{
						Log.Debug("GL Update Hub fw fail");
						Window.Dispatcher.Invoke(() =>
						{
							Window.WarningPage(2, CultureHelper.Translate("USB_Cable_Disconnect"), MainWindow.ErrorState.Close);
						});
					}
				}
			}
		}

		/// <summary>
		/// Returns false at the first failed step, and the caller then shows the disconnect warning
		/// page.
		/// </summary>
		private bool GL_PrepareFWUpdate()
		{
			// The archive name is the prefix plus the hub version, e.g. version "3" gives
			// ZallaRoHubInfo3.sys.
			if (!WebService.Decompression(@".\Lib\ZallaRoHubInfo" + this.hubVersion + ".sys", Config.ToolPath, "<ZIP_PASSWORD>", ""))
			{
				Log.Debug("unzip Genesys tool fail");
				return false;
			}
			// The folder and all three tool files must exist after unpacking before any
			// configuration is written.
			if (!Directory.Exists(this.toolPath) || !File.Exists(this.toolPath + "Update Scaler.bat") || !File.Exists(this.toolPath + "GLHubUpdateToolCli.exe") || !File.Exists(this.toolPath + "GLHub.ini"))
			{
				Log.Debug("GL Hub tool not existed");
				return false;
			}
			// Versions "1" and "2" take the scaler path from the ini's Scaler/BinFile key, read
			// back to confirm the write; other versions copy the image into the tool folder and
			// name it inside the batch file.
			if (this.hubVersion == "1" || this.hubVersion == "2")
			{
				IniFile iniFile = new IniFile(this.toolPath + "GLHub.ini");
				iniFile.WriteIni("Scaler", "BinFile", this.FilePathScalar);
				if (iniFile.ReadIni("Scaler", "BinFile") != this.FilePathScalar)
				{
					Log.Debug("GL write config file fail");
					return false;
				}
			}
			else
			{
				try
				{
					string fileName = Path.GetFileName(this.FilePathScalar);
					File.Copy(this.FilePathScalar, this.toolPath + fileName, true);
					string text = File.ReadAllText(this.toolPath + "Update Scaler.bat");
					// Inserts the bare file name after every "set ScalerFwPath1=", e.g. fw.bin
					// gives "set ScalerFwPath1=fw.bin"; the copy made above lets a bare name
					// resolve in the working directory.
					text = text.Replace("set ScalerFwPath1=", "set ScalerFwPath1=" + fileName);
					File.WriteAllText(this.toolPath + "Update Scaler.bat", text);
				}
				catch
				{
					Log.Debug("GL write bat file fail");
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Blocks the calling thread until the script exits, which is why callers wrap it in
		/// Task.Run.
		/// </summary>
		private void GL_updateFW(bool updateHub)
		{
			this.glProcess = new Process();
			this.glProcess.StartInfo.UseShellExecute = false;
			// Input is redirected so MsgHandle can write to the tool's standard input.
			this.glProcess.StartInfo.RedirectStandardInput = true;
			this.glProcess.StartInfo.RedirectStandardOutput = true;
			this.glProcess.StartInfo.RedirectStandardError = true;
			this.glProcess.EnableRaisingEvents = true;
			this.glProcess.StartInfo.FileName = "cmd.exe";
			if (updateHub)
			{
				Log.Debug("GL update Hub");
				this.glProcess.StartInfo.Arguments = "/c \"UpdateHub1.bat\"";
				this.glProcess.OutputDataReceived += HubOutputDataReceived;
			}
			else
			{
				Log.Debug("GL update scaler");
				this.glProcess.StartInfo.Arguments = "/c \"Update Scaler.bat\"";
				this.glProcess.OutputDataReceived += OutputDataReceived;
			}
			this.glProcess.StartInfo.WorkingDirectory = this.toolPath;
			this.glProcess.StartInfo.CreateNoWindow = true;
			this.glProcess.ErrorDataReceived += ErrorDataReceived;
			this.glProcess.Exited += Exited;
			this.glProcess.Start();
			// Reset for each pass, so a scaler pass after the hub pass starts with isLeave false.
			this.isLeave = false;
			this.glProcess.BeginOutputReadLine();
			this.glProcess.BeginErrorReadLine();
			// With asynchronous output reading, the parameterless WaitForExit also waits for the
			// output and error handlers to drain.
			this.glProcess.WaitForExit();
		}

		/// <summary>
		/// Logs the exit code and disposes the process; any exception while reading it is logged
		/// instead of thrown.
		/// </summary>
		private void Exited(object sender, EventArgs e)
		{
			try
			{
				Process process = (Process)sender;
				Log.Debug(string.Format("exit GL update tool with exitcode={0}", process.ExitCode));
				process.Dispose();
			}
			catch (Exception ex)
			{
				Log.Debug("exit GL update tool with error msg = " + ex.Message);
			}
		}

		private void ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (sender is Process && e.Data != null)
			{
				Log.Debug("receive error from GL Hub tool:" + e.Data);
			}
		}

		private void OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (sender is Process && e.Data != null)
			{
				this.MsgHandle(e.Data);
			}
		}

		/// <summary>
		/// Hub pass handler: the completion text sets isHubupdated, a line containing "Failure" is
		/// only logged, and every other line is ignored.
		/// </summary>
		private void HubOutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (sender is Process && e.Data != null)
			{
				if (e.Data.Contains("update firmware complete."))
				{
					Log.Debug("update Hub msg:" + e.Data);
					this.isHubupdated = true;
				}
				else if (e.Data.Contains("Failure"))
				{
					Log.Debug(e.Data);
				}
			}
		}

		/// <summary>
		/// Branch order matters: a line containing "Failure" never reaches the progress or success
		/// checks. Contains is case-sensitive, so "Scaler update firmware success." skips the
		/// "Success" branch and reaches the final branch.
		/// </summary>
		public void MsgHandle(string msg)
		{
			if (msg.Contains("Failure"))
			{
				Log.Debug("receive message from GL Hub tool:" + msg);
				this.glProcess.StandardInput.WriteLine("");
				this.isLeave = true;
				base.Window.Dispatcher.Invoke(delegate
				{
					base.Window.WarningPage(2, CultureHelper.Translate("USB_Cable_Disconnect"), MainWindow.ErrorState.Close);
				});
			}
			else if (msg.Contains("Success"))
			{
				Log.Debug("receive message from GL Hub tool:" + msg);
				// For versions "3" and "4" the success page appears only if isLeave is already
				// true, which the verify branch sets at 100 percent.
				if (this.isLeave && (this.hubVersion == "3" || this.hubVersion == "4"))
				{
					base.Window.UpdateSucessUIHandle();
				}
			}
			else if (msg.IndexOf("Write data----", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				// The percentage is the text between the first '(' and first ')', e.g. "Write
				// data----(40%)" gives 40, halved to 20 for versions "3" and "4" because verify
				// fills the second half.
				int startIndex = msg.IndexOf('(') + 1;
				int num2 = msg.IndexOf(')');
				string text = msg.Substring(startIndex, num2 - startIndex);
				if (text.Contains("%"))
				{
					text = text.Replace("%", "");
				}
				if (this.hubVersion == "3" || this.hubVersion == "4")
				{
					base.Window.ProgressValue = int.Parse(text) / 2;
				}
				else
				{
					base.Window.ProgressValue = int.Parse(text);
				}
				// Exact comparison, so the updating text switches only when a reported value lands
				// on 85.
				if (base.Window.ProgressValue == 85.0)
				{
					base.Window.Dispatcher.Invoke(delegate
					{
						base.Window.Text_updating.Visibility = Visibility.Visible;
						base.Window.Text_updating_warn.Visibility = Visibility.Collapsed;
					});
				}
			}
			else
			{
				if (msg.Contains("Scaler update firmware success."))
				{
					Log.Debug("receive message from GL Hub tool:" + msg);
					base.Window.UpdateSucessUIHandle();
					this.isLeave = true;
					return;
				}

				if (msg.IndexOf("[Scaler] Verify Data----", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					if (this.hubVersion == "3" || this.hubVersion == "4")
					{
						int startIndex = msg.IndexOf('(') + 1;
						int num2 = msg.IndexOf(')');
						string text = msg.Substring(startIndex, num2 - startIndex);
						if (text.Contains("%"))
						{
							text = text.Replace("%", "");
						}
						// Verify maps onto 50–100, e.g. 70% gives 50 + 35 = 85, which shows the
						// updating text, and 100% sets isLeave.
						base.Window.ProgressValue = 50 + int.Parse(text) / 2;
						if (base.Window.ProgressValue == 85.0)
						{
							base.Window.Dispatcher.Invoke(delegate
							{
								base.Window.Text_updating.Visibility = Visibility.Visible;
								base.Window.Text_updating_warn.Visibility = Visibility.Collapsed;
							});
						}
						else if (base.Window.ProgressValue == 100.0)
						{
							this.isLeave = true;
						}
					}
				}
			}
		}
	}
}

/*
 * Runs a product update on a background thread behind a small progress dialog. The constructor
 * sets the culture, builds the controls and reads the silent switch. Loading the form starts
 * RunUpdate, which downloads the update, waits until it owns a mutex named after the product,
 * applies the patches, then restarts the product and closes the form. Progress, status and error
 * calls from the worker are passed to the UI thread through Invoke. While the mutex is held
 * elsewhere, a registered window message is broadcast to top-level windows and the user is
 * prompted to close the product.
 */
namespace UpdateLauncher 
{
	using System;
	using System.Drawing;
	using System.Diagnostics;
	using System.Threading;
	using System.IO;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Configuration;
	using System.Windows.Forms;
	using System.ComponentModel;
	using Configuration = PriteTra.Update.Client.Configuration;
	using Callbacks;
	using RemoteUpdating;
	using StatusModels;
	using UpdateErrors;
	public class UpdateProgressForm : System.Windows.Forms.Form {
		/// <summary>
		/// The value 0xFFFF is the Win32 broadcast handle, so PostMessage with it reaches every
		/// top-level window rather than a single one.
		/// </summary>
		protected static readonly nint BroadcastHandle = new IntPtr(65535);
		protected new string ProductName;
		/// <summary>
		/// Registered from a name built on the product name, so any process registering the same
		/// string gets the same message id.
		/// </summary>
		protected uint WakeMessageId;
		public bool IsSilent;
		protected Thread WorkerThread;
		private IContainer components = null;
		protected delegate void TextHandler (string message);
		protected delegate void CloseFormHandler ();
		protected ProgressBar ProgressIndicator;
		protected Button CloseButton;
		protected Label StatusLabel;
		[DllImport ("user32.dll")]
		protected static extern int PostMessage (IntPtr hWnd, uint msg, int wParam, int lParam);
		[DllImport ("user32.dll")]
		protected static extern uint RegisterWindowMessage (string lpString);
		public  UpdateProgressForm (string productName, string[] args) {
			ProductName = productName;
			WakeMessageId = RegisterWindowMessage(ProductName + Protect_System.StringTable.Get(23));
			// The configured culture is applied before InitializeComponent, so localized text
			// loaded while building the form uses it; OnFormLoad later copies it to the worker
			// thread.
			if (Configuration.GetCulture() != null) {
				Thread.CurrentThread.CurrentCulture = Configuration.GetCulture();
				Thread.CurrentThread.CurrentUICulture = Configuration.GetCulture();
			} InitializeComponent();
			foreach (string arg in args) {
				// Arguments are lowercased before comparison, so the silent switch matches in any
				// letter case, and a repeated switch has no further effect.
				if (arg.ToLower() == Protect_System.StringTable.Get(24)) IsSilent = true;
			} } protected virtual void ShowError (string message) {
			// Calls arriving after the form is disposed are dropped, which stops a late worker
			// error from touching a destroyed window.
			if (IsDisposed == false) {
				if (InvokeRequired) {
					TextHandler handler = new TextHandler(ShowError);
					Invoke(handler, new object[]{
							       message});
					return;
				} MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			} } protected virtual void WaitForMutex (Mutex mutex) {
			SetStatusText(ResourceMessages.LocalizedText.WaitingForProductText());
			PostMessage(BroadcastHandle, WakeMessageId, 0, 0);
			do {
				// The message box is modal and shown through Invoke, so each round waits for the
				// user to press OK before waiting up to 5 seconds on the mutex, and the prompt
				// repeats until the mutex is obtained.
				ShowError(string.Format(ResourceMessages.LocalizedText.CloseProductText(), ProductName));
			} while (!mutex.WaitOne(5000, false)); } protected Version ReadLocalVersion () {
			string path = Path.Combine(Configuration.GetUpdateFolder(), Protect_System.StringTable.Get(25));
			// A missing version file is reported as version 0.0; an empty file makes ReadLine
			// return null, which the Version constructor rejects, and RunUpdate's catch then
			// reports that error.
			if (!File.Exists(path)) return new Version(0, 0);
			using (StreamReader reader = new StreamReader(path)) {
				return new Version(reader.ReadLine());
			} } protected virtual void RunUpdate () {
			Mutex mutex = null;
			int held = 0;
			Exception error;
			try {
				RemoteUpdateSource source = new RemoteUpdateSource(ProductName, ReadLocalVersion());
				UpdateStatus status = source.LoadSavedManifest();
				bool succeeded = true;
				SetStatusText(ResourceMessages.LocalizedText.DownloadingText());
				// A saved manifest that verifies is downloaded into the cache folder and leaves
				// succeeded true; otherwise FetchUpdate's result alone decides whether patches are
				// applied.
				if (status != null && source.Verify(status)) source.DownloadPackage(status, Configuration.GetCacheFolder(), new IndexHandler(SetProgressMaximum), new IndexHandler(SetProgressValue));
				else succeeded = source.FetchUpdate(new IndexHandler(SetProgressMaximum), new IndexHandler(SetProgressValue));
				// The mutex is created only after the download, so downloading goes ahead while
				// the product may still be running; it is not initially owned.
				mutex = new Mutex(false, Configuration.GetProductName());
				if (!succeeded) {
					SetStatusText(ResourceMessages.LocalizedText.NoUpdateText());
					if (!IsSilent)ShowError(ResourceMessages.LocalizedText.NoUpdateText());
				} else {
					try {
						if (!mutex.WaitOne(10, true))WaitForMutex(mutex);
						held++;
					} catch (AbandonedMutexException abandoned) {
						// An abandoned mutex is still acquired by WaitOne, so it is released at
						// once here and held stays uncounted; the finally block may take it again.
						if (abandoned.Mutex != null) abandoned.Mutex.ReleaseMutex();
					} SetStatusText(ResourceMessages.LocalizedText.ApplyingText());
					// Throwing here skips ApplyPatches and goes to the catch below, which reports
					// the message.
					if (!source.LoadDocument()) throw new UpdateException(ResourceMessages.LocalizedText.PatchDocumentMissingText());
					try {
						source.ApplyPatches(Protect_System.StringTable.Get(26));
					} finally {
						// Runs whether or not ApplyPatches threw, so the cache is cleared after
						// any apply attempt unless HasPatch reports the named entry.
						if (!source.HasPatch(Protect_System.StringTable.Get(27)))source.ClearCache();
					}
				}
			} catch (Exception ex) {
				error = ex;
				while ((error is ConfigurationException || error is TargetInvocationException) && error.InnerException != null) error = error.InnerException;
				// A thread abort is not shown to the user or traced.
				if (!(error is ThreadAbortException)) {
					Trace.WriteLine(string.Format(ResourceMessages.LocalizedText.ErrorTraceText(), DateTime.Now.ToString(), error.ToString()));
					ShowError(string.Format(ResourceMessages.LocalizedText.UpdateFailedText(), error.ToString()));
				}
			} finally {
				try {
					// The mutex is recursive for its owner, so after a successful apply held goes
					// from 1 to 2 here. On the no-update path it succeeds only if no other process
					// owns the mutex, and that decides whether the product is restarted.
					if (mutex != null && mutex.WaitOne(10, false)) held++;
					if (held > 0 && Configuration.GetRestartPath() != null) {
						FileInfo restartFile = new FileInfo(Configuration.GetRestartPath());
						ProcessStartInfo startInfo = new ProcessStartInfo(Configuration.GetRestartPath());
						startInfo.ErrorDialog = false;
						startInfo.UseShellExecute = true;
						startInfo.WorkingDirectory = restartFile.DirectoryName;
						Process.Start(startInfo);
					} Invoke(new CloseFormHandler(CloseForm));
				} catch (Exception closeError) {
					Trace.WriteLine(string.Format(ResourceMessages.LocalizedText.ErrorTraceText(), DateTime.Now.ToString(), closeError.ToString()));
				}
				// Every hold taken above is released, so the mutex is not left abandoned when this
				// thread ends.
				for (; held > 0; held--) mutex.ReleaseMutex();
				if (mutex != null) mutex.Close();
			} } protected virtual void SetProgressMaximum (int maximum) {
			if (this.InvokeRequired) {
				IndexHandler handler = new IndexHandler(SetProgressMaximum);
				Invoke(handler, new object[]{
						       maximum});
				return;
			} ProgressIndicator.Maximum = maximum;
		} protected virtual void SetProgressValue (int value) {
			if (this.InvokeRequired) {
				IndexHandler handler = new IndexHandler(SetProgressValue);
				Invoke(handler, new object[]{
						       value});
				return;
			} ProgressIndicator.Value = value;
		} protected virtual void SetStatusText (string text) {
			if (this.InvokeRequired) {
				TextHandler handler = new TextHandler(SetStatusText);
				Invoke(handler, new object[]{
						       text});
				return;
			} StatusLabel.Text = text;
		} private void OnFormLoad (object sender, EventArgs e) {
			try {
				// In the designer no worker is started, so opening the form there does not run an
				// update.
				if (!DesignMode) {
					WorkerThread = new Thread(new ThreadStart(RunUpdate));
					// Without these copies the worker would start in the default culture instead
					// of the configured one set in the constructor.
					WorkerThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
					WorkerThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
					WorkerThread.Start();
				}
			} catch (Exception ex) {
				Trace.WriteLine(string.Format(ResourceMessages.LocalizedText.ErrorTraceText(), DateTime.Now.ToString(), ex.ToString()));
				MessageBox.Show(this, string.Format(ResourceMessages.LocalizedText.UpdateFailedText(), ex.ToString()), Text);
			}  } protected void OnCloseClicked (object sender, EventArgs e) {
			try {
				this.Close();
			} catch (Exception ex) {
				Trace.WriteLine(string.Format(ResourceMessages.LocalizedText.ErrorTraceText(), DateTime.Now.ToString(), ex.ToString()));
				MessageBox.Show(this, string.Format(ResourceMessages.LocalizedText.UpdateFailedText(), ex.ToString()), Text);
			}  } protected override void Dispose (bool disposing) {
			if (disposing && this.components != null) components.Dispose();
			base.Dispose(disposing);
		} private void InitializeComponent () {
			this.ProgressIndicator = new System.Windows.Forms.ProgressBar();
			this.CloseButton = new System.Windows.Forms.Button();
			this.StatusLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			this.ProgressIndicator.Location = new System.Drawing.Point(8, 8);
			// SuspendLayout and ResumeLayout around these settings batch the layout work into one
			// pass.
			this.ProgressIndicator.Name = Protect_System.StringTable.Get(28);
			this.ProgressIndicator.Size = new System.Drawing.Size(356, 24);
			this.ProgressIndicator.TabIndex = 0;
			this.CloseButton.Location = new System.Drawing.Point(129, 72);
			this.CloseButton.Name = Protect_System.StringTable.Get(29);
			this.CloseButton.Size = new System.Drawing.Size(112, 28);
			this.CloseButton.TabIndex = 2;
			this.CloseButton.Text = Protect_System.StringTable.Get(30);
			this.CloseButton.Click += new System.EventHandler(this.OnCloseClicked);
			this.StatusLabel.Location = new System.Drawing.Point(8, 40);
			this.StatusLabel.Name = Protect_System.StringTable.Get(31);
			this.StatusLabel.Size = new System.Drawing.Size(356, 23);
			this.StatusLabel.TabIndex = 3;
			this.StatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(370, 110);
			this.Controls.Add(this.StatusLabel);
			this.Controls.Add(this.CloseButton);
			this.Controls.Add(this.ProgressIndicator);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = Protect_System.StringTable.Get(32);
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = Protect_System.StringTable.Get(33);
			// Handling Load is what starts the update, so the worker begins only once the form is
			// being shown.
			this.Load += new System.EventHandler(this.OnFormLoad);
			this.ResumeLayout(false);
		} private void CloseForm () => Close(); } }

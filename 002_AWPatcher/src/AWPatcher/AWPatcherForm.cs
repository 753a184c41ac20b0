/*
 * A Windows Forms patcher that runs AutoPatch on a background thread at start and again on each
 * "Try patching again" click. AutoPatch finds the game directory, reads the local version, asks a
 * TCP patch server for its version and, if they differ, downloads patch files and applies them. A
 * single .awupdate archive is unpacked straight into the game directory. Other patches are
 * unzipped to a file and handed to the native Update function in mafupdate.dll, whose status and
 * message callbacks report back through static fields. Text goes to the UI thread through
 * AddDetailsText, while dialogs are requested by setting showErrorBox and invalidating the form so
 * that OnPaint shows them.
 */
using DalvaNix.Patches;
using DalvaNix.Util;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace AWPatcher
{
	public class AWPatcherForm : System.Windows.Forms.Form
	{
		#region Network IPs

		/// <summary>
		/// Read from the application settings and parsed with IPAddress.Parse in AutoPatch, so it
		/// must hold a literal IPv4 address, not a host name.
		/// </summary>
		private static readonly string	PatchServerIP = ConfigurationSettings.AppSettings["PatchServerIP"];
		private const int	PatchServerPort = 6113;

		#endregion

		#region Patch files

		private const string	CurrentServerAWVersion = "Current.AWVersion";
		private const string	DefaultPatchFile = "Current.Update";
		/// <summary>
		/// Size of the buffer used for each Read call when ApplyPatch and ApplyUpdateFile
		/// decompress zip data.
		/// </summary>
		private const int		MaxReadBlockLength = 4096;

		#endregion

		#region MafUpdate.dll

			// Win32 Message for ScrollTextBoxToBottom
			private const int WM_VSCROLL = 0x0115;
			/// <summary>
			/// Sending WM_VSCROLL with SB_BOTTOM to a text box scrolls it to its last line.
			/// </summary>
			private const int SB_BOTTOM = 7;

			[ DllImport( "user32.dll" ) ]
			private static extern int SendMessage( int windowHandle, int message, int wParam, int lParam ); 

			// delegates for mafupdate.dll
			private delegate void StatusCallbackDelegate( string filename, int fileProgress, int totalProgress );
			/// <summary>
			/// The native updater calls this for each problem it meets. Returning true asks it to
			/// abort.
			/// </summary>
			private delegate bool MessageCallbackDelegate( string message, bool queryAbort );

			/// <summary>
			/// Applies the patch file at patchFilename to the files in originalDirectory and
			/// reports progress and errors through the two callbacks. ExecuteUpdate ignores the int
			/// it returns.
			/// </summary>
			[ DllImport( "mafupdate.dll", CallingConvention = CallingConvention.StdCall)]
			private static extern int Update( string patchFilename, string originalDirectory, 
											  StatusCallbackDelegate statusCallback,
											  MessageCallbackDelegate messageCallback );

		#endregion

		#region vars

			private System.Windows.Forms.Label label1;
			private System.Windows.Forms.TextBox gameDirTextBox;
			private System.Windows.Forms.Label label2;
			private System.Windows.Forms.ProgressBar totalProgressBar;
			private System.Windows.Forms.Label label4;
			private System.Windows.Forms.TextBox detailsTextBox;
			private System.Windows.Forms.Button selectDirAndPatchesButton;
			private System.Windows.Forms.LinkLabel mafLinkLabel;
			private System.Windows.Forms.Button startButton;
			private System.Windows.Forms.PictureBox awPictureBox;
			private System.Windows.Forms.PictureBox mafPictureBox;
			private System.Windows.Forms.LinkLabel awLinkLabel;
			private System.Windows.Forms.Label label6;
			private System.Windows.Forms.Label detailsLabel;
			private System.Windows.Forms.Button tryPatchingAgainButton;

		#region global patcher shit

			// patcherform reference
			private static	AWPatcherForm patcherForm = null;

			// start AW now after dialog confirmed ..
			private static bool		startAWAfterDialog = false;
			// current file name of patch
			private static string	patchFilename			= "";
			// OR-ed fatalError variable, if not "" we have a fatal error
			private static string	fatalPatchError			= "";
			/// <summary>
			/// Set when the user picks Ignore in MessageCallback's dialog, so later generic errors
			/// are only logged. ExecuteUpdate clears it for each patch.
			/// </summary>
			private static bool		ignorePatchingErrors	= false;
			/// <summary>
			/// Set by MessageCallback on any message and by ApplyUpdateFile on write failures, and
			/// restored for errors that are tolerated. AutoPatch reads it afterwards to choose the
			/// closing dialog text.
			/// </summary>
			private static bool		errorsHaveOccured		= false;

		#endregion

			private System.ComponentModel.Container components = null;

			/// <summary>
			/// Written by the worker thread and consumed by OnPaint on the UI thread. A non-empty
			/// value means a dialog is pending.
			/// </summary>
			private static string	showErrorBox			= "";	// error to show on next paint

			/// <summary>
			/// Where the current progress phase starts and how wide it is, both as fractions of the
			/// whole bar. NewProgress advances the start by the previous width before setting the
			/// new one.
			/// </summary>
			private float loadingProgressPercentStart	= 0.0f;
			private float loadingProgressPercent		= 0.0f;

			/// <summary>
			/// Last phase-relative fraction passed to UpdatePercent. Callers that only want to log
			/// text pass it back so that the bar does not move.
			/// </summary>
			private float currentPercent				= 0.0f;

			/// <summary>
			/// Set by ApplyPatch just before the application exits, so that OnPaint and AutoPatch's
			/// error handler stay quiet during shutdown.
			/// </summary>
			private bool	quitApp					= false;			// true if we should quitApp

			public AWPatcherForm()
			{
				this.InitializeComponent();
          
				this.totalProgressBar.Minimum = 0;
				this.totalProgressBar.Maximum = 100;

				this.AddDetailsText( "Starting Patcher Engine ...", 0 );

				// Runs the working directory through StringHelper.CutOneFolderOff twice.
				// AutoPatch's messages expect the patcher to run from a Patches folder below the
				// game, and this field must hold the game folder because AutoPatch checks for
				// ArenaWars.exe inside it.
				gameDirTextBox.Text = StringHelper.CutOneFolderOff( StringHelper.CutOneFolderOff( Directory.GetCurrentDirectory() ) );
					
				tryPatchingAgainButton.Enabled = false;

				// Patching runs off the UI thread so the form stays responsive. The thread reaches
				// the form through AddDetailsText, which marshals calls, and through Invalidate.
				Thread thread = new Thread( new ThreadStart( AutoPatch ) );
				thread.Start();

			}

		#endregion

		#region protected void Dispose( bool disposing )

		/// <summary> Clean up any resources being used.</summary>
			protected override void Dispose( bool disposing )
			{
				if( disposing )
				{
					if (components != null) 
					{
						components.Dispose();
					}
				}
				base.Dispose( disposing );
			}

		#endregion

		#region Windows Form Designer generated code

			private void InitializeComponent()
			{
				System.Resources.ResourceManager resources = new System.Resources.ResourceManager( typeof( AWPatcherForm ) );
				this.label1 = new System.Windows.Forms.Label();
				this.gameDirTextBox = new System.Windows.Forms.TextBox();
				this.selectDirAndPatchesButton = new System.Windows.Forms.Button();
				this.label2 = new System.Windows.Forms.Label();
				this.mafLinkLabel = new System.Windows.Forms.LinkLabel();
				this.startButton = new System.Windows.Forms.Button();
				this.totalProgressBar = new System.Windows.Forms.ProgressBar();
				this.label4 = new System.Windows.Forms.Label();
				this.awPictureBox = new System.Windows.Forms.PictureBox();
				this.mafPictureBox = new System.Windows.Forms.PictureBox();
				this.detailsLabel = new System.Windows.Forms.Label();
				this.detailsTextBox = new System.Windows.Forms.TextBox();
				this.awLinkLabel = new System.Windows.Forms.LinkLabel();
				this.label6 = new System.Windows.Forms.Label();
				this.tryPatchingAgainButton = new System.Windows.Forms.Button();
				this.SuspendLayout();
				// 
				// label1
				// 
				this.label1.Location = new System.Drawing.Point( 16, 440 );
				this.label1.Name = "label1";
				this.label1.Size = new System.Drawing.Size(100, 16);
				this.label1.TabIndex = 1;
				this.label1.Text = "Game Directory:";
				// 
				// gameDirTextBox
				// 
				this.gameDirTextBox.BackColor = System.Drawing.Color.DarkGray;
				this.gameDirTextBox.Location = new System.Drawing.Point( 16, 456 );
				this.gameDirTextBox.Name = "gameDirTextBox";
				this.gameDirTextBox.Size = new System.Drawing.Size( 312, 20 );
				this.gameDirTextBox.TabIndex = 2;
				this.gameDirTextBox.Text = "";
				// 
				// selectDirAndPatchesButton
				// 
				this.selectDirAndPatchesButton.Location = new System.Drawing.Point( 184, 432 );
				this.selectDirAndPatchesButton.Name = "selectDirAndPatchesButton";
				this.selectDirAndPatchesButton.Size = new System.Drawing.Size(144, 23);
				this.selectDirAndPatchesButton.TabIndex = 3;
				this.selectDirAndPatchesButton.Text = "Select Directory";
				this.selectDirAndPatchesButton.Click += new System.EventHandler( this.selectDirAndPatchesButton_Click );
				// 
				// label2
				// 
				this.label2.Location = new System.Drawing.Point( 356, 416 );
				this.label2.Name = "label2";
				this.label2.Size = new System.Drawing.Size( 192, 16 );
				this.label2.TabIndex = 4;
				this.label2.Text = "Patcher-Technology provided by:";
				// 
				// mafLinkLabel
				// 
				this.mafLinkLabel.LinkColor = System.Drawing.Color.FromArgb(((System.Byte)(128)), ((System.Byte)(128)), ((System.Byte)(255)));
				this.mafLinkLabel.Location = new System.Drawing.Point( 372, 488 );
				this.mafLinkLabel.Name = "mafLinkLabel";
				this.mafLinkLabel.Size = new System.Drawing.Size( 128, 16 );
				this.mafLinkLabel.TabIndex = 6;
				this.mafLinkLabel.TabStop = true;
				this.mafLinkLabel.Text = "http://www.patch-vendor.example";
				this.mafLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler( this.mafLinkLabel_LinkClicked );
				// 
				// startButton
				// 
				this.startButton.Location = new System.Drawing.Point( 184, 480 );
				this.startButton.Name = "startButton";
				this.startButton.Size = new System.Drawing.Size( 144, 24 );
				this.startButton.TabIndex = 0;
				this.startButton.Text = "Start Arena Wars";
				this.startButton.Click += new System.EventHandler( this.startButton_Click );
				// 
				// totalProgressBar
				// 
				this.totalProgressBar.Location = new System.Drawing.Point( 16, 105 );
				this.totalProgressBar.Name = "totalProgressBar";
				this.totalProgressBar.Size = new System.Drawing.Size( 512, 23 );
				this.totalProgressBar.TabIndex = 8;
				// 
				// label4
				// 
				this.label4.Location = new System.Drawing.Point( 184, 84 );
				this.label4.Name = "label4";
				this.label4.Size = new System.Drawing.Size( 200, 16 );
				this.label4.TabIndex = 9;
				this.label4.Text = "Arena Wars Patcher - Total progress:";
				// 
				// awPictureBox
				// 
				this.awPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("awPictureBox.Image")));
				this.awPictureBox.Location = new System.Drawing.Point( 144, 8 );
				this.awPictureBox.Name = "awPictureBox";
				this.awPictureBox.Size = new System.Drawing.Size( 256, 64 );
				this.awPictureBox.TabIndex = 10;
				this.awPictureBox.TabStop = false;
				// 
				// mafPictureBox
				// 
				this.mafPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("mafPictureBox.Image")));
				this.mafPictureBox.Location = new System.Drawing.Point( 356, 432 );
				this.mafPictureBox.Name = "mafPictureBox";
				this.mafPictureBox.Size = new System.Drawing.Size( 160, 56 );
				this.mafPictureBox.TabIndex = 11;
				this.mafPictureBox.TabStop = false;
				this.mafPictureBox.Click += new System.EventHandler( this.mafPictureBox_Click );
				// 
				// detailsLabel
				// 
				this.detailsLabel.Location = new System.Drawing.Point( 16, 140 );
				this.detailsLabel.Name = "detailsLabel";
				this.detailsLabel.Size = new System.Drawing.Size( 472, 16 );
				this.detailsLabel.TabIndex = 12;
				this.detailsLabel.Text = "Details:";
				// 
				// detailsTextBox
				// 
				this.detailsTextBox.BackColor = System.Drawing.Color.DarkGray;
				this.detailsTextBox.Location = new System.Drawing.Point( 16, 156 );
				this.detailsTextBox.Multiline = true;
				this.detailsTextBox.Name = "detailsTextBox";
				this.detailsTextBox.ReadOnly = true;
				this.detailsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
				this.detailsTextBox.Size = new System.Drawing.Size( 512, 252 );
				this.detailsTextBox.TabIndex = 13;
				this.detailsTextBox.Text = "";
				// 
				// awLinkLabel
				// 
				this.awLinkLabel.LinkColor = System.Drawing.Color.FromArgb(((System.Byte)(128)), ((System.Byte)(128)), ((System.Byte)(255)));
				this.awLinkLabel.Location = new System.Drawing.Point( 184, 416 );
				this.awLinkLabel.Name = "awLinkLabel";
				this.awLinkLabel.Size = new System.Drawing.Size( 152, 16 );
				this.awLinkLabel.TabIndex = 14;
				this.awLinkLabel.TabStop = true;
				this.awLinkLabel.Text = "http://www.game-info.example";
				this.awLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler( this.awLinkLabel_LinkClicked );
				// 
				// label6
				// 
				this.label6.Location = new System.Drawing.Point( 16, 416 );
				this.label6.Name = "label6";
				this.label6.Size = new System.Drawing.Size( 144, 16 );
				this.label6.TabIndex = 15;
				this.label6.Text = "Information about Patches:";
				// 
				// tryPatchingAgainButton
				// 
				this.tryPatchingAgainButton.Location = new System.Drawing.Point( 16, 480 );
				this.tryPatchingAgainButton.Name = "tryPatchingAgainButton";
				this.tryPatchingAgainButton.Size = new System.Drawing.Size( 152, 23 );
				this.tryPatchingAgainButton.TabIndex = 16;
				this.tryPatchingAgainButton.Text = "Try patching again";
				this.tryPatchingAgainButton.Click += new System.EventHandler( this.tryPatchingAgainButton_Click );
				// 
				// AWPatcherForm
				// 
				this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
				this.BackColor = System.Drawing.Color.Black;
				this.ClientSize = new System.Drawing.Size(546, 510);
				this.Controls.Add(this.tryPatchingAgainButton);
				this.Controls.Add(this.label6);
				this.Controls.Add(this.awLinkLabel);
				this.Controls.Add(this.detailsTextBox);
				this.Controls.Add(this.gameDirTextBox);
				this.Controls.Add(this.detailsLabel);
				this.Controls.Add(this.mafPictureBox);
				this.Controls.Add(this.awPictureBox);
				this.Controls.Add(this.label4);
				this.Controls.Add(this.totalProgressBar);
				this.Controls.Add(this.mafLinkLabel);
				this.Controls.Add(this.label2);
				this.Controls.Add(this.selectDirAndPatchesButton);
				this.Controls.Add(this.label1);
				this.Controls.Add(this.startButton);
				this.ForeColor = System.Drawing.SystemColors.ControlLight;
				this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
				this.Name = "AWPatcherForm";
				this.Text = "Arena Wars Patcher";
				this.ResumeLayout(false);
			}

		#endregion

		#region Main()

			[STAThread]
			static void Main() 
			{
				// The static reference lets the static native callbacks reach the form. It is
				// cleared after Run returns, and the callbacks check it for null before using it.
				patcherForm = new AWPatcherForm();
				Application.Run(patcherForm);  // single form
				patcherForm = null;
			}

		#endregion


		#region link event's

			private void mafPictureBox_Click(object sender, System.EventArgs e)
			{
				OpenAddress( "http://www.patch-vendor.example" ); 
			}

			private void mafLinkLabel_LinkClicked( object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
			{
				OpenAddress( "http://www.patch-vendor.example" ); 
			}

			private void awLinkLabel_LinkClicked( object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e )
			{
				OpenAddress( "http://www.game-info.example" ); 
			}

			private static void OpenAddress( string address )
			{
				try
				{
					System.Diagnostics.Process.Start( address );
				}
				catch( Win32Exception )
				{
					// Mono 6.8 finds the desktop's URL opener but does not start it: start it by name
					System.Diagnostics.Process.Start( "xdg-open", address );
				}
			}

		#endregion


		#region own methods

		#region Progress stuff

			/// <summary>
			/// Starts a new progress phase of width progressPercent that begins where the previous
			/// phase ended, and logs a blank line and the phase name at 0 percent within the new
			/// phase.
			/// </summary>
			private void NewProgress( string progressName, float progressPercent )
			{
				loadingProgressPercentStart += loadingProgressPercent;
				loadingProgressPercent = progressPercent;

				this.AddDetailsText( " ", 0.0f );
				this.AddDetailsText( progressName, 0.0f );
			}

			private void ScrollTextBoxToBottom( TextBox textBox )
			{
				// spam with win32 messages ;)
				SendMessage( textBox.Handle.ToInt32(),
							 WM_VSCROLL, SB_BOTTOM, 0 );
			}

			private delegate void AddDetailsTextDelegate( string actionName, float percent );

			/// <summary>
			/// Appends each line of actionName to the details box, scrolls to the bottom, then
			/// updates the bar to the given fraction of the current phase.
			/// </summary>
			private void AddDetailsText( string actionName, float percent )
			{
				// called from the patch thread: run it on the window's thread, as Windows does with
				// the text box's messages (under Mono its scrolling deadlocks on another thread)
				if( this.InvokeRequired )
				{
					// Invoke blocks the calling thread until the UI thread has run the same method
					// with the same arguments.
					this.Invoke( new AddDetailsTextDelegate( AddDetailsText ), new object[] { actionName, percent } );
					return;
				}

				// Splitting on '\n' and skipping empty pieces gives every line, including the
				// last, its own CRLF. Blank input such as " " still yields one line.
				foreach( string s in actionName.Split( "\n".ToCharArray() ) )
				{
					if( s.Length > 0 )
						detailsTextBox.AppendText( s + '\r' + '\n' );
				}

				this.ScrollTextBoxToBottom( detailsTextBox );

				this.UpdatePercent( percent );
			}

			private void UpdatePercent( float percent )
			{
				// This early return also means that calls passing currentPercent back only add
				// text.
				if( this.currentPercent == percent )
					return;


				this.currentPercent = percent;
				// Maps the phase-relative fraction onto the whole bar. For example, after the
				// up-to-date case calls NewProgress("Finished", 0.9) with start 0 and width 0.1,
				// the start becomes 0.1 and the width 0.9, so percent 1.0 gives (0.1 + 1.0 * 0.9)
				// * 100 = 100.
				int iPercent = (int) ((loadingProgressPercentStart + percent * loadingProgressPercent) * 100 );

				// Phases can add up to more than the whole bar, so the value is clamped to 0..100
				// before it is assigned to the ProgressBar.
				if( iPercent < totalProgressBar.Minimum )
					iPercent = totalProgressBar.Minimum;
				else if( iPercent > totalProgressBar.Maximum )
					iPercent = totalProgressBar.Maximum;

				totalProgressBar.Value = iPercent;

				// force a Repaint() (for mafPictureBox)
				this.Invalidate();
			
			}

		#endregion

		#region START/PATCH things

			// this is something stupid to show messageboxes

			protected override void OnPaint( PaintEventArgs e)
			{
				// Shows the dialog requested in showErrorBox, so that MessageBox always runs on
				// the UI thread even when the request came from the patch thread.
				base.OnPaint (e);

				if ( !quitApp  )
				{
					if( showErrorBox.Length > 0 )
					{
						string showBoxText = showErrorBox;
						// Cleared before the dialog opens, because MessageBox pumps messages and a
						// repaint during it would show the same text again.
						showErrorBox = "";

						// startAWAfterDialog switches to a Yes/No box that launches the game on
						// Yes. It is reset so later messages use the plain Error box.
						if( startAWAfterDialog )
						{
							startAWAfterDialog = false;

							if( MessageBox.Show( showBoxText, "Finished", MessageBoxButtons.YesNo ) == DialogResult.Yes )
								this.StartArenaWars();
						}
						else
							MessageBox.Show( this, showBoxText, "Error" );

					}

				}

			}


			private void selectDirAndPatchesButton_Click(object sender, System.EventArgs e)
			{
				OpenFileDialog fileDialog = new OpenFileDialog();
				
				fileDialog.InitialDirectory = Application.StartupPath;
				fileDialog.FileName = "ArenaWars.exe";
				fileDialog.Filter = "Executables (*.exe)|*.exe";
				fileDialog.FilterIndex = 1;
				fileDialog.RestoreDirectory = true;
			
				if( fileDialog.ShowDialog( this ) == DialogResult.OK )
				{
					// Keeps only the directory of the chosen executable. AutoPatch later looks for
					// ArenaWars.exe in that folder.
					this.gameDirTextBox.Text = StringHelper.GetDirectory( fileDialog.FileName );
				}
			}

			private void StartArenaWars()
			{
				try
				{
					// The relative file name is resolved against the game directory set as the
					// working directory. On success the patcher exits.
					System.Diagnostics.ProcessStartInfo psi = new ProcessStartInfo( "ArenaWars.exe" );
					psi.WorkingDirectory = gameDirTextBox.Text;
					Process.Start( psi );

					Application.Exit();
				}
				catch( Exception e )
				{
					MessageBox.Show( this.gameDirTextBox.Text + "\\ArenaWars.exe could not be started.\nError: " + e.Message, "Error" );
				}
			}

			private void startButton_Click(object sender, System.EventArgs e)
			{
				this.StartArenaWars();
			}

			/// <summary>
			/// The button is disabled before the new thread starts, so a second click cannot start
			/// a parallel run. AutoPatch re-enables it on failure.
			/// </summary>
			private void tryPatchingAgainButton_Click(object sender, System.EventArgs e)
			{
				tryPatchingAgainButton.Enabled = false;

				Thread thread = new Thread( new ThreadStart( AutoPatch ) );
				thread.Start();
			}

		#endregion

		#region Execution Update stuff

			/// <summary>
			/// Status Callback for mafupdate.dll
			/// </summary>
			/// <param name="filename">Currently patched filename</param>
			/// <param name="fileProgress">Progress of file (overwritten, ...)</param>
			/// <param name="totalProgress">Progress for all files</param>
			private static void StatusCallback( string filename, int fileProgress, int totalProgress )
			{
				// Invoked by the native updater and uses the static form reference, so it does
				// nothing once Main has cleared it.
				if( patcherForm == null )
					return;

				// While no error has been seen, the label shows the success text instead of the
				// file name. Once errorsHaveOccured is set, it shows the current file.
				if( errorsHaveOccured == false )
					filename = "Successful.";

				if( filename.StartsWith( "Done. Errors have occured." ) )
					errorsHaveOccured = true;

				if( filename.StartsWith( "Successful." ) )
				{
					// done
					if( errorsHaveOccured )
						patcherForm.detailsLabel.Text = "Overall patching process was successful (but some errors have occured).";
					else
						patcherForm.detailsLabel.Text = "Patching process was successful.";
				}
				else
				{
					// normal
					patcherForm.detailsLabel.Text = "Details: Current file: " + filename;
				}

				// The native totalProgress runs 0..100 and becomes a fraction of the current
				// phase. For example, 50 becomes 0.5.
				patcherForm.UpdatePercent( totalProgress / 100.0f );
			}

			/// <summary>
			/// Message callback for mafupdate.dll
			/// </summary>
			/// <param name="message">error</param>
			/// <param name="queryAbort">bool</param>
			/// <returns>true to abort</returns>
			private static bool MessageCallback( string message, bool queryAbort )
			{
				// Any message counts as an error, but the previous value is kept so that tolerated
				// cases below can undo the flag.
				bool preErrorsHaveOccured = errorsHaveOccured;

				errorsHaveOccured = true;

				if( patcherForm != null )
				{
					// An invalid patch file is fatal. Returning true asks the native updater to
					// abort, and ExecuteUpdate then skips "Finished Update!".
					if( message.StartsWith ( "'" + patchFilename + "' is invalid." ) )
					{
						fatalPatchError = "Patch file " + patchFilename + " is invalid or corrupted.";
						return true; // abort
					}

					string	cleanMessage = "";

					// Splits on both CR and LF and drops empty pieces, so each line of the message
					// ends with a single '\n'.
					foreach( string msg in message.Split( new Char[] {'\n', '\r'} ) )
					{
						if( msg.Length > 0 )
							cleanMessage += msg + "\n";
					}

					message = cleanMessage;

					// A message that queries abort is logged and stored in fatalPatchError, which
					// suppresses the "Finished Update!" line.
					if( queryAbort == true )
					{
						patcherForm.AddDetailsText( "Fatal error happend while patching: " + message + "Can't continue!", patcherForm.currentPercent );
						fatalPatchError = message;
					}
					else if( message.StartsWith ( "Add File Patch" ) )
					{
						// Errors for added files are not logged and leave errorsHaveOccured as it
						// was.
						errorsHaveOccured = preErrorsHaveOccured;
					}
					else if( message.StartsWith ( "Delete File Patch" ) ||
							 message.StartsWith ( "Modify File Patch" ) )
					{
						patcherForm.AddDetailsText( "Fatal error happend while patching: " + message + "Please delete/modify the file yourself! Run the patcher again then.", patcherForm.currentPercent );

						// The lower-cased text is searched for folder and extension fragments. A
						// match only counts at index 1 or later, and a match means the file is
						// treated as non-essential.
						string file = message.ToLower();

						// hehe, shity hack ...
						if( file.IndexOf ( "languages" ) > 0 ||
							file.IndexOf ( "speech" ) > 0 ||
							file.IndexOf ( "wav" ) > 0 ||
							file.IndexOf ( "png" ) > 0 ||
							file.IndexOf ( "jpg" ) > 0 ||
							file.IndexOf ( "data" ) > 0 ||
							file.IndexOf ( "awmap" ) > 0 ||
							file.IndexOf ( "awreplay" ) > 0 )
						{
							patcherForm.AddDetailsText( "The patcher determinated Arena Wars will run fine even without updating this file ...", patcherForm.currentPercent );

							// Non-essential files restore the previous error flag. Any other
							// delete or modify failure sets fatalPatchError.
							errorsHaveOccured = preErrorsHaveOccured;
						}
						else
							fatalPatchError = "Error while patching";
					}
					else
					{
						patcherForm.AddDetailsText( "Error happend while patching: " + message, patcherForm.currentPercent );

						// give the user a chance to cancel or just continue later or
						if( ignorePatchingErrors == false )
						{
							DialogResult result = MessageBox.Show( patcherForm, "Error happend while patching, press Abort to quit, Retry to continue anyway\nor Ignore to ignore all further errors like this." +
								"\nError: " + message,
								"Error while patching", MessageBoxButtons.AbortRetryIgnore);

							if( result == DialogResult.Abort )
							{
								fatalPatchError = "Patching was aborted";
								return true;
							}
							else if( result == DialogResult.Ignore )
								ignorePatchingErrors = true;

						}
					}

				}

				return false;
			}

			/// <summary>
			/// Resets the per-patch static state that the callbacks use, then runs the native
			/// updater on the given file and game directory.
			/// </summary>
			private void ExecuteUpdate( string updateName, string updateFilename, string gameDirectory )
			{
				try
				{
					patcherForm.AddDetailsText( "Starting Update: " + updateName, 0.0f );
					// MessageCallback compares messages against this name to detect an invalid
					// patch file.
					patchFilename = updateFilename;
					fatalPatchError = "";
					ignorePatchingErrors = false;

					Update( updateFilename, gameDirectory,
							new StatusCallbackDelegate( StatusCallback ),
							new MessageCallbackDelegate( MessageCallback ) );

					if( fatalPatchError.Length == 0 )
						patcherForm.AddDetailsText( "Finished Update!", 1.0f );
				}
				catch( Exception e )
				{
					MessageBox.Show( "Failed to execute Updater (MafUpdate.dll) function: " + e.ToString(), "Error!" );
					// Any exception, not only a missing DLL, is shown and rethrown as
					// DllNotFoundException. AutoPatch wraps it as "Patch execution failed".
					throw new DllNotFoundException( "Failed to execute Updater (MafUpdate.dll) function: " + e.Message );
				}

			}

		#endregion

		#region AutoPatch
		
			/// <summary>
			/// Automatically patches game on startup
			/// </summary>
			private void AutoPatch()
			{
				// Set by the early-return error paths so that the finally block does not undo
				// their button states.
				bool buttonsSetForError = false;

				try
				{
					// no error ...
					showErrorBox = "";
					tryPatchingAgainButton.Enabled = false;

					// Looks in the process's working directory. Finding the game executable there
					// stops patching with the buttons disabled.
					if( File.Exists ( "ArenaWars.exe" ) )
					{
						this.AddDetailsText( "ERROR: This program must not be started from the same directory where ArenaWars.exe is.\nThis patch program should be in \\Game\\Patches\\, start ArenaWars.exe to let it automatically be copied there.", 0.0f );

						tryPatchingAgainButton.Enabled = false;
						selectDirAndPatchesButton.Enabled = false;
						startButton.Enabled = false;
						showErrorBox = "This program must not be started from the same directory where ArenaWars.exe is.\nThis patch program should be in \\Game\\Patches\\, start ArenaWars.exe to let it automatically be copied there.";

						if( patcherForm != null )
							patcherForm.Invalidate();
						buttonsSetForError = true;
						return;
					}

					// evtl not nice way ...
					System.Threading.Thread.Sleep( 1500 );

					// If the guessed directory has no executable, the registry value Install_Dir
					// under HKLM\Software\ArenaWars is tried. If neither works, the user is asked
					// to pick the folder and retry.
					if( !File.Exists ( this.gameDirTextBox.Text + "\\ArenaWars.exe" ) )
					{
						this.AddDetailsText( "WARNING: " + this.gameDirTextBox.Text + "\\ArenaWars.exe does not exist, searching now Registry for directory! This patch program should be in \\Game\\Patches\\", 0.0f );

						Microsoft.Win32.RegistryKey awkey =
							Microsoft.Win32.Registry.LocalMachine.OpenSubKey( @"Software\ArenaWars" );

						// When the key is missing, awInstallDir is null. The concatenation below
						// still produces a path, which File.Exists then checks.
						string awInstallDir = ( awkey == null ) ? null : (string) awkey.GetValue( "Install_Dir" );
						if( awkey != null )
							awkey.Close();

						if( File.Exists( awInstallDir + "\\ArenaWars.exe" ) )
							this.gameDirTextBox.Text = awInstallDir;
						else
						{
							this.AddDetailsText( "Found nothing in the registry either ... please choose path yourself (and try patching again) or copy the patcher to the right directory (\\Game\\Patches\\).", 0.0f );

							tryPatchingAgainButton.Enabled = true;
							this.selectDirAndPatchesButton.Enabled = true;
							this.startButton.Enabled = false;
							showErrorBox = "Error while Auto-Patching: Arena Wars directory was not found, please choose the directory yourself and try patching again!";

							if( patcherForm != null )
								patcherForm.Invalidate();

							buttonsSetForError = true;
							return;
						}

					}

					// cleanup AWPatcher.exe if existent
					if( File.Exists ( gameDirTextBox.Text + "\\AWPatcher.exe" ) )
					{
						// Removes the game folder's copy of AWPatcher.exe, which ApplyPatch would
						// otherwise treat as a signal to hand over and quit.
						File.Delete ( gameDirTextBox.Text + "\\AWPatcher.exe" );
					}

					selectDirAndPatchesButton.Enabled = false;
					startButton.Enabled = false;

					NewProgress( "Checking for Patches ...", 0.1f );
					System.Threading.Thread.Sleep( 1000 );

					AddDetailsText( "Geting your version info ...", 0.2f );

					// geting your version
					string gamePathPrefix = gameDirTextBox.Text;
					// The local version is built from these four files under the game directory
					// plus the file version of the executable.
					PatchHashAndVersion thisClient = new PatchHashAndVersion( new string [] { gamePathPrefix + @"\ArenaWars.exe", gamePathPrefix + @"\dalvaNix.dll", gamePathPrefix + @"\dalvaNixHelper.dll", gamePathPrefix + @"\Game\UnitParams.data" },
																			 PatchVersion.GetFileVersion ( gameDirTextBox.Text + "\\ArenaWars.exe" ) );

					AddDetailsText( "Your version: " + thisClient.version, 0.45f );

					AddDetailsText( "Get current server version info.", 0.6f );

					// now work with these infos
					// get newest-version-list (.AWVersion) from server

					Byte numberOfUpdateFiles = 0;
					ArrayList updatePatches = new ArrayList();


					Socket socket = null;

					try
					{
						socket = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
						IPEndPoint endPoint = new IPEndPoint( IPAddress.Parse( PatchServerIP ), PatchServerPort );

						socket.Blocking = true;
						socket.Connect( endPoint );

						if( !socket.Connected )
							throw new Exception( "Could not connect, Winsock error: " +
								Marshal.GetLastWin32Error().ToString() );

						// receive Version
						byte [] buffer = new byte [ 128 ];
						// The first reply from the server is read with one Receive into a 128-byte
						// buffer: a length number followed by the server's serialized version.
						socket.Receive( buffer );

						MemoryStream memStream = new MemoryStream( buffer );
						BinaryReader binReader = new BinaryReader( memStream );

						int length = StreamHelper.ReadNumberMostlySmallerThan255( binReader );

						// The server version is compared with the client version using the ==
						// operator of PatchHashAndVersion.
						PatchHashAndVersion serverVersion = new PatchHashAndVersion ( binReader );

						this.AddDetailsText( "Server version: " + serverVersion.version, 0.4f );

						// compare versions (CLIENTVERSION)
						if( thisClient == serverVersion )
						{
							startAWAfterDialog = true;
							showErrorBox = "You are already up to date. No patch available! Start Arena Wars now?";

							NewProgress( "Finished", 1.0f - ( loadingProgressPercentStart+loadingProgressPercent ) );
							AddDetailsText( "You are already up to date. No patch available!", 1.0f );

							if( patcherForm != null )
								patcherForm.Invalidate();

							return;
						}
						else
						{
							// The versions differ, so a new phase starts at 0.1 with a width of
							// 0.3.
							NewProgress( "Versions do not match, we are not up to date. Sending version info to server!", 0.3f );

							// we dont have the same version ... send client version (CLIENTVERSION)
							MemoryStream memSendStream = new MemoryStream();
							BinaryWriter binSendWriter = new BinaryWriter( memSendStream );

							// The request is this number, a zero byte and the client's serialized
							// version, sent in one Send call.
							StreamHelper.WriteNumberMostlySmallerThan255( binSendWriter, 24 ); // CLIENTVERSION message
							binSendWriter.Write( (byte) 0 );

							thisClient.Write( binSendWriter );
							binSendWriter.Flush();

							socket.Send( memSendStream.ToArray() );

							AddDetailsText( "Waiting for answer from server ...", 0.4f );

							// now we got the answer
							buffer = new byte [ 8388608 ];

							// The answer starts with a length number. The loop keeps receiving
							// until the length plus the size of its own encoding has arrived, and
							// a Receive that returns 0 means the server closed the connection
							// early.
							int receivedBytes = socket.Receive( buffer );

							memStream = new MemoryStream( buffer );
							binReader = new BinaryReader( memStream );

							length = StreamHelper.ReadNumberMostlySmallerThan255( binReader );
							
							// more packets?
							while( receivedBytes < length + StreamHelper.GetLengthNumberMostlySmallerThan255( length ) )
							{
								int receivedNow = socket.Receive( buffer, receivedBytes, (buffer.Length - receivedBytes), SocketFlags.None );
								if( receivedNow == 0 )
									throw new IOException( "Connection closed after " + receivedBytes + " bytes, before the whole answer was received." );
								receivedBytes += receivedNow;

								AddDetailsText( "Received data: " + receivedBytes + " bytes", 0.8f );
							}

							// After the length comes one byte that is skipped, then a count byte,
							// so at most 255 files arrive.
							binReader.ReadByte();

							numberOfUpdateFiles = binReader.ReadByte();

							AddDetailsText( "Received " + numberOfUpdateFiles + " files (" + receivedBytes + " bytes), extracting now ...", 0.8f );

							// Each file is sent as a string name, an Int32 size and that many
							// bytes. It is written relative to the working directory and also kept
							// in memory as a Patch for the apply step.
							for( int i = 0; i < numberOfUpdateFiles; ++i )
							{
								string filename = binReader.ReadString();
								int filesize = binReader.ReadInt32();
								byte[] fileout = binReader.ReadBytes( filesize );

								//0.8f does not mean +80%
								//0.8f is the 80% position
								AddDetailsText( "Writing " + filename + " to disk.", 0.8f );

								// Rejects names that resolve outside the working directory, for
								// example names that climb out of it with "..".
								if( !IsInsideFolder( Directory.GetCurrentDirectory(), filename ) )
									throw new IOException( "Invalid patch file name received: " + filename );

								FileStream outFile = File.Create ( filename );
								outFile.Write ( fileout, 0, filesize );
								outFile.Close();

								updatePatches.Add ( new Patch ( thisClient.version, serverVersion.version, filename, new MemoryStream(fileout) ) );
							}

						}

					}
					catch( Exception e )
					{
						// Every failure in this block, including protocol and file errors, is
						// rethrown with this connection message and the original exception as its
						// inner exception.
						throw new Exception( "Could not connect to Server: " + PatchServerIP + ":" + PatchServerPort +
							",\ncheck if you are online and no firewall is blocking this program to connect to the Patch Server!", e );
					}
					finally 
					{ 
						// Shutdown is only attempted while the socket is still connected.
						if( socket != null && socket.Connected == true )
						{	socket.Shutdown( SocketShutdown.Both );
							socket.Close();
						}

						socket = null;
					}
					
					try
					{
						// The width is computed before NewProgress adds the previous width to the
						// start.
						NewProgress( "Apply Patches", 1.0f - loadingProgressPercentStart );

						//this is the full update wich contains patcher and compiled textures as well
						if (numberOfUpdateFiles == 1 && ((Patch) updatePatches[0]).filename.ToLower().EndsWith(".awupdate"))
							this.ApplyUpdateFile(((Patch)updatePatches[0]).dataStream);
						else //runtime data changes (build dir > fullrelease)
							ApplyPatches( updatePatches );
					}
					catch( Exception e )
					{
						throw new Exception( "Patch execution failed: " + e.Message );
					}

					// The closing dialog is shown later by OnPaint. Yes launches the game through
					// StartArenaWars.
					NewProgress( "Starting Arena Wars ...", 0.001f );

					if( errorsHaveOccured == true )
					{
						startAWAfterDialog = true;
						showErrorBox = "There were errors during patching! Start Arena Wars anyway?";
					}
					else
					{
						startAWAfterDialog = true;
						showErrorBox = "All Patches were successfully applied! Start now Arena Wars?";
					}

					if( patcherForm != null )
						patcherForm.Invalidate();

				}
				catch( Exception e )
				{
					// ApplyPatch throws "quitting ..." after starting the handover, and that
					// exception ends here without a log entry or dialog.
					if( quitApp )
						return;

					this.AddDetailsText( "Error while Auto-Patching: " + e.Message, 0.0f );
					this.AddDetailsText( "Process was aborted.", 0.0f );

					showErrorBox = "Error while Auto-Patching: " + e.Message;
					tryPatchingAgainButton.Enabled = true;

					if( patcherForm != null )
						patcherForm.Invalidate();
				}
				finally 
				{ 
					// reenable them, unless an early return has just set them for its error
					if( !buttonsSetForError )
					{
						// Re-enabled after success and after thrown errors alike.
						// tryPatchingAgainButton is enabled only in the catch block.
						selectDirAndPatchesButton.Enabled = true;
						startButton.Enabled = true;
					}

				}

			} // autopatch


			/// <summary>
			/// apply a single patch
			/// </summary>
			/// <param name="p">patch to apply, this function locks</param>
			private void ApplyPatch( Patch p )
			{
				// Stops with an exception if the patch is null or its data stream is null or
				// empty.
				if( p == null || p.dataStream == null || p.dataStream.Length == 0 )
					throw new NullReferenceException( "Invalid patch data, can't patch" );

				// If a copy of the patcher exists in the game folder, the game is launched with
				// "StartNewAWPatcher", this instance exits, and the thrown exception unwinds
				// AutoPatch.
				if( File.Exists ( gameDirTextBox.Text + "\\AWPatcher.exe" ) )
				{
					ProcessStartInfo psi = new ProcessStartInfo( "ArenaWars.exe", "StartNewAWPatcher" );
					psi.WorkingDirectory = this.gameDirTextBox.Text;
					Process.Start( psi );

					quitApp = true;
					Application.Exit();
					Application.ExitThread();

					throw new Exception( "quitting ..." );
				}

				// decompress it (poor comment)
				ZipInputStream zipStream = new ZipInputStream( p.dataStream );
				int blockLength = MaxReadBlockLength; // de facto read length
				byte [] data = new byte [ blockLength ];

				MemoryStream patchDataStream = new MemoryStream();

				// Only the first zip entry is read. Its whole content is decompressed into memory
				// before it is written to DefaultPatchFile.
				zipStream.GetNextEntry();

				// loop and decompress the zip archive from MemoryStream to MemoryStream
				do
				{
					blockLength = zipStream.Read ( data, 0, data.Length );

					if ( blockLength > 0 ) // Write some decompressed data...
						patchDataStream.Write ( data, 0, blockLength );
				}
				while ( blockLength > 0 ); // This ends when we reach the end of the compressed data.

				if( patchDataStream.Length == 0 )
					throw new NotSupportedException( "Decompressed Patch data stream was 0 bytes long, unable to continue" );

				this.AddDetailsText( "Decompressed Patch [" + StringHelper.WriteKbMbGbNumber( patchDataStream.Length ) + "]", currentPercent );

				// reset Stream position
				patchDataStream.Position = 0;

				// close Archive
				zipStream.Close();

				// now write stream to file
				FileStream outFile = new FileStream( DefaultPatchFile, FileMode.Create, FileAccess.Write, FileShare.Read );
				// DefaultPatchFile is a relative path, so it lands in the working directory, and
				// ExecuteUpdate passes that same name to the native updater.
				outFile.Write ( patchDataStream.ToArray(), 0, (int) patchDataStream.Length );
				outFile.Close();

				// patch the file with MafUpdate.dll
				this.ExecuteUpdate( StringHelper.ExtractFilename( p.filename, true ), DefaultPatchFile, this.gameDirTextBox.Text );
			}
		
			/// <summary>
			/// Apply all patches, be sure ArenaWars.exe is unlocked
			/// (CALLS ApplyPatch)
			/// </summary>
			/// <param name="patches">ArrayList with Patches (in order)</param>
			private void ApplyPatches( ArrayList patches )
			{
				// wait for file being writable ...
				for( int i = 0; i < 20; ++i )
				{
					// Opening the executable for read/write checks whether the game still holds
					// it. There are up to 20 tries, 500 ms apart, and the last failure is
					// rethrown.
					try
					{
						FileStream f = File.Open ( gameDirTextBox.Text + "\\ArenaWars.exe", FileMode.Open, FileAccess.ReadWrite );
						f.Close();
						break;
					}
					catch( Exception e )
					{
						// locked
						this.AddDetailsText( gameDirTextBox.Text + "\\ArenaWars.exe is not closed, game seems still be running.\nWaiting for file to be released! Error: " + e.Message, currentPercent );
						if( i == 19 )
							throw;
						System.Threading.Thread.Sleep( 500 );
					}

				}

				// Patches are applied in list order. Any failure stops the remaining ones.
				foreach( Patch p in patches )
					this.ApplyPatch( p );

			}


			/// <summary>
			/// Evaluates: "110.25"
			/// </summary>
			/// <param name="serverVersion"></param>
			/// <returns></returns>
			private string BuildServerUpdateFilename( PatchVersion serverVersion )
			{
				// Produces the version's string form followed by ".AWUpdate".
				return serverVersion.ToString() + ".AWUpdate";
			}

			/// <summary>
			/// Resolves both paths to full form and checks that the path starts with the base
			/// folder, comparing with ordinal rules and ignoring case.
			/// </summary>
			private static bool IsInsideFolder( string baseFolder, string path )
			{
				string fullBase = Path.GetFullPath( baseFolder );
				// The trailing separator keeps sibling folders from matching. For example, a base
				// of C:\Game becomes C:\Game\, so C:\GameX\a.dat does not match.
				if( !fullBase.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
					fullBase += Path.DirectorySeparatorChar;

				return Path.GetFullPath( path ).StartsWith( fullBase, StringComparison.OrdinalIgnoreCase );
			}

			/// <summary>
			/// Applies a .AWUpdate file to this computer (by just writing the files in):
			/// (if it ends with AWUPDATE)
			/// e.g. unpacking: 110.23 -> 110.25.AWUpdate
			/// </summary>
			/// <param name="memStream">Stream to <i>client_version.server_version.</i>AWUpdate</param>
			private void ApplyUpdateFile( MemoryStream memStream )
			{
				// The error flag is reset because this path does not go through the native
				// callbacks and only reports its own write failures.
				errorsHaveOccured = false;

				// decompress it
				ZipInputStream zipStream = new ZipInputStream( memStream );
				int blockLength = MaxReadBlockLength; // de facto read length
				byte [] data = new byte [ blockLength ];

				String gameDirectory = this.gameDirTextBox.Text;
				ZipEntry entry = null;

				// loop and decompress the zip archive from MemoryStream to MemoryStream
				do
				{
					// Each entry is decompressed into a new memory stream. Entries that yield no
					// bytes, such as folder entries, are skipped.
					MemoryStream singleFileStream = new MemoryStream();
					entry = zipStream.GetNextEntry();

					if( entry != null )
					{
						// now decompresses single file
						do
						{
							blockLength = zipStream.Read ( data, 0, data.Length );

							if ( blockLength > 0 ) // write some decompressed data
								singleFileStream.Write ( data, 0, blockLength );
						}
						while ( blockLength > 0 ); // end when no more data

						if( singleFileStream.Length > 0 )
						{
							// reset Stream position
							this.AddDetailsText( "Writing decompressed file: " + entry.Name + " [" + StringHelper.WriteKbMbGbNumber( singleFileStream.Length ) + "]", currentPercent );
							singleFileStream.Position = 0;

							try
							{
								// now write stream to file
								string targetPath = gameDirectory + "\\" + entry.Name;
								// Entry names that resolve outside the game directory are reported
								// as a write failure for that entry.
								if( !IsInsideFolder( gameDirectory + "\\", targetPath ) )
									throw new IOException( "Invalid file name in update archive: " + entry.Name );

								FileStream outFile = new FileStream( targetPath, FileMode.Create, FileAccess.Write );
								outFile.Write ( singleFileStream.ToArray(), 0, (int) singleFileStream.Length );
								outFile.Close();
							}
							catch( Exception e )
							{
								errorsHaveOccured = true;

								this.AddDetailsText( "Writing file " + entry.Name + " for patching it failed: " + e.Message, currentPercent );

								// On a write failure the user chooses whether to go on. Choosing
								// No returns at once, leaving the archive open and skipping the
								// final progress and summary.
								if( MessageBox.Show( "Writing AWUpdate file " + entry.Name + " failed: " + e.Message +
											"\nMake sure Arena Wars is not running and you have write access, then try patching again!" +
											"\nDo you want to continue?", "Update-Error", MessageBoxButtons.YesNo ) == DialogResult.No )
								{
									// cancel
									return;
								}
									
							}

						}

					}

				}
				while( entry != null ); // This ends when we reach the end of the compressed data.

				// close Archive
				zipStream.Close();

				// The last phase is sized to fill whatever remains of the bar, so the next call at
				// 1.0 reaches 100.
				NewProgress( "Finished", 1.0f - ( loadingProgressPercentStart+loadingProgressPercent ) );

				if( errorsHaveOccured == true )
					AddDetailsText( "There were some errors, but most of the AWUpdate files were written succesfully.", 1.0f );
				else
					AddDetailsText( "All AWUpdate files were written successfully!", 1.0f );

			}
		
		#endregion
		
	#endregion
	} // class
}// namespace

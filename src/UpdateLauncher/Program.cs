namespace UpdateLauncher
{
	using System;
	using System.Windows.Forms;
	using Configuration = PriteTra.Update.Client.Configuration;
	static class Program {
		[STAThread]
		static void Main (string[] args) {
			// Every part reads the string table, Configuration's static constructor included.
			Protect_System.StringTable.LoadStrings();
			Application.Run(new UpdateProgressForm(Configuration.GetProductName(), args));
		} } }

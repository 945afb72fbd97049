/*
 * Builds the HTML fragments for a small web interface. CreatePage takes a page name, renders a
 * navigation list from the tab names given to the constructor, picks a content builder by that
 * name, and wraps the result with title, footer and login bar into a PageModel. Most builders
 * insert the hostname, which GetHostname reads once by running a shell command and keeps in a
 * static field shared by every instance. The status and settings builders get their table rows
 * from StatusPage and SettingsPage and format them with static PageBuilder helpers. Several pages
 * append inline scripts that show an overlay on submit and later send the browser back to the
 * root.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace OBNELIN.ScanfieldCalibrator.WebInterface.Page
{

	public class Pages
	{
		/// <summary>
		/// Tab names in constructor order; CreatePage renders one navigation entry per item and
		/// compares each to the page name ignoring case.
		/// </summary>
		public readonly List<string> Items = null;

		/// <summary>
		/// This field and _pageTitle are both reassigned in the constructor, so their initializers
		/// here are overwritten.
		/// </summary>
		private readonly string _copyrightLine = "";
		private readonly string _company = "OBNELIN GmbH";
		private readonly string _pageTitle = "Scanfield Calibrator WebInterface &ndash; OBNELIN GmbH";
		private readonly string _companyUrl = "http://www.obnelin.com";
		/// <summary>
		/// Only ContentStatus uses this instance, passing it to StatusPage's log helpers; the other
		/// builders call static PageBuilder methods.
		/// </summary>
		private readonly PageBuilder _pageBuilder;


		//===================================================================================================================
		private static string _hostname = "";

		/// <summary>
		/// Reads the hostname only while the cache is empty, so an empty read result is retried on
		/// the next call while a non-empty one is kept for the life of the process.
		/// </summary>
		private static string GetHostname()
		{
			if ( _hostname.Length == 0 )
			{
				// Runs /bin/sh to print /etc/hostname; on a host without them Start throws and the
				// catch path applies.
				try
				{
					using System.Diagnostics.Process process = new System.Diagnostics.Process()
					{
						StartInfo = new System.Diagnostics.ProcessStartInfo
						{
							FileName = "/bin/sh",
							Arguments = "-c \"cat /etc/hostname\"",
							UseShellExecute = false,
							RedirectStandardOutput = true
						}
					};
					process.Start();
					// Standard output is read to the end before WaitForExit, so the child cannot
					// block on a full pipe while this thread waits for it.
					string output = process.StandardOutput.ReadToEnd();
					process.WaitForExit();
					// Trim removes the trailing newline the file normally ends with.
					_hostname = output.Trim();
				}
				catch ( System.Exception )
				{
					// Any failure stores this fallback, which is non-empty, so the command is not
					// run again.
					_hostname = "unknown";
				}
			}

			return _hostname;
		}
		//===================================================================================================================

		public Pages( string[] items )
		{
			// Copies the given array, so later changes to that array do not change the navigation;
			// a null array makes the List constructor throw.
			Items = new List<string>( items );
			_pageBuilder = new PageBuilder();

			// The hostname is quoted inside the title, so every page's title names the unit it
			// came from.
			_pageTitle = string.Format( "Scanfield Calibrator \"{0}\" WebInterface &ndash; OBNELIN GmbH", GetHostname() );
			// The footer shows a fixed start year and then the current year, but never a year
			// below a fixed floor; it is built once here, so a long-running instance keeps the
			// year it started with.
			_copyrightLine = string.Format( "<p>&copy; {0}-{1} - <a href=\"{2}\" target=\"_blank\">{3}</a></p>",
				2015,
				DateTime.Now.Year > 2016 ? DateTime.Now.Year : 2016,
				_companyUrl,
				_company );
		}


		/// <summary>
		/// Create the page that swith the tabs
		/// </summary>
		/// <param name="pageName">The name or the page</param>
		/// <param name="username">The name of the logged in user</param>
		/// <param name="errorMessage">In case of an error: the error message</param>
		/// <returns></returns>
		public PageModel CreatePage( string pageName, string username, string errorMessage = null )
		{
			// The navigation is built before the page name is checked, and it does not depend on
			// whether that name is known.
			StringBuilder nav = new();

			foreach ( string item in Items )
			{
				// The current tab gets class active and a "#" link so clicking it stays on the
				// page; other tabs link to /secure/ plus the item as given, and the label is
				// upper-cased. Example: pageName "Status" with item "status" gives an active entry
				// labelled STATUS.
				nav.AppendFormat( "<li {0}><a href=\"{1}\" title=\"{2}\">{2}</a></li>", pageName.Equals( item, StringComparison.OrdinalIgnoreCase ) ? "class=\"active\"" : "", pageName.Equals( item, StringComparison.OrdinalIgnoreCase ) ? "#" : "/secure/" + item, item.ToUpper() );
				nav.AppendLine();
			}

			string error = "";
			string content;
			// Names are matched ignoring case, and any name outside this chain returns null, so
			// callers must handle null as an unknown page. Pages such as login or changepwd render
			// even when they are not among Items.
			if ( pageName.Equals( "status", StringComparison.OrdinalIgnoreCase ) )
			{
				content = ContentStatus();
			}
			else if ( pageName.Equals( "settings", StringComparison.OrdinalIgnoreCase ) )
			{
				content = ContentSettings();
			}
			else if ( pageName.Equals( "update", StringComparison.OrdinalIgnoreCase ) )
			{
				content = ContentUpdate( errorMessage );
			}
			else if ( pageName.Equals( "reboot", StringComparison.OrdinalIgnoreCase ) )
			{
				content = ContentReboot();
			}
			else if ( pageName.Equals( "login", StringComparison.OrdinalIgnoreCase ) )
			{
				content = ContentLogin();
				// Only the login page fills the error slot, always with the fixed
				// invalid-credentials fragment; errorMessage is used only by the update page.
				error = ContentError();
			}
			else if ( pageName.Equals( "updateactive", StringComparison.OrdinalIgnoreCase ) )
			{
				content = ContentUpdateActive();
			}
			else if ( pageName.Equals( "changepwd", StringComparison.OrdinalIgnoreCase ) )
			{
				content = ContentChangePwd();
			}
			else
				return null;

			// An empty username gives no login bar; username must not be null because Length is
			// read directly.
			string login = username.Length == 0 ? "" : PageBuilder.HtmlPageAppendText( string.Format( "You are logged in as {0} : <a href=\"{1}\" >Logout</a> | <a href=\"{2}\" >Change Password</a>", username, "/logout", "/secure/changepwd" ) );
			PageModel model = new( username, _pageTitle, nav.ToString(), content, _copyrightLine, login, error );

			// Only the update-in-progress page marks the model with script name "progress", which
			// matches the function that ContentUpdateActive emits.
			if ( pageName.Equals( "updateactive", StringComparison.OrdinalIgnoreCase ) )
			{
				model.LoadScript = true;
				model.ScriptName = "progress";
			}

			return model;
		}


		private string ContentStatus()
		{
			// Each section is a heading followed by a table whose header list sets the column
			// titles, while StatusPage supplies the rows.
			StatusPage page = new();
			StringBuilder builder = new();

			// Overview
			builder.AppendLine( PageBuilder.HtmlPageAppendTitle( string.Format( "Status of Scanfield Calibrator \"{0}\"", GetHostname() ), TitleSize.h2 ) );

			// The same two-column header serves both the version table and the OS table below.
			List<string> versionHeaders = new() { "Name:", "Version:" };

			builder.AppendLine( PageBuilder.HtmlPageAppendTitle( "SFC version overview:", TitleSize.h3 ) );
			builder.AppendLine( PageBuilder.HtmlPageAppendTable( versionHeaders, page.GenerateSpiceInfoList() ) );

			builder.AppendLine( PageBuilder.HtmlPageAppendTitle( "OS overview:", TitleSize.h3 ) );
			builder.AppendLine( PageBuilder.HtmlPageAppendTable( versionHeaders, page.GenerateStatusList() ) );

			// Ethernet
			List<string> ethernetHeaders = new() { "Interface name:", "Address type:", "Address:" };

			builder.AppendLine( PageBuilder.HtmlPageAppendTitle( "Ethernet Interfaces:", TitleSize.h3 ) );
			builder.AppendLine( PageBuilder.HtmlPageAppendTable( ethernetHeaders, page.GenerateEthernetInfo() ) );

			// Drivespace
			List<string> driveHeaders = new() { "Name:", "Format:", "Partition:", "Available free space:", "Total free space:", "Size:" };

			builder.AppendLine( PageBuilder.HtmlPageAppendTitle( "Drive info:", TitleSize.h3 ) );
			builder.AppendLine( PageBuilder.HtmlPageAppendTable( driveHeaders, page.GenerateDriveSpace() ) );

			// Boot Info
			List<string> bootHeaders = new() { "Message:" };

			builder.AppendLine( PageBuilder.HtmlPageAppendTitle( "Boot info:", TitleSize.h3 ) );
			// Boot and log data come from static StatusPage methods, unlike the instance calls
			// above.
			builder.AppendLine( PageBuilder.HtmlPageAppendTable( bootHeaders, StatusPage.GenerateBootInfo() ) );

			// Log info
			builder.AppendLine( PageBuilder.HtmlPageAppendTitle( "Log:", TitleSize.h3 ) );
			// The log section is a download table followed by a text area, and both helpers
			// receive the shared _pageBuilder.
			builder.AppendLine( PageBuilder.HtmlPageAppendTable( "Download all logs:", StatusPage.GenerateAllLogsInfo( _pageBuilder ) ) );
			builder.AppendLine( PageBuilder.HtmlPageAppendTextArea( "Error log tail:", StatusPage.GenerateErrorLogInfo( _pageBuilder ) ) );

			return builder.ToString();
		}

		/// <summary>
		/// Static because it uses only GetHostname and PageBuilder, which are static, plus a fresh
		/// SettingsPage.
		/// </summary>
		private static string ContentSettings()
		{
			SettingsPage page = new();
			StringBuilder builder = new();

			// General Information
			builder.AppendLine( PageBuilder.HtmlPageAppendTitle( string.Format( "Settings for Scanfield Calibrator \"{0}\"", GetHostname() ), TitleSize.h2 ) );

			// General
			builder.AppendLine( PageBuilder.HtmlPageAppendTitle( "General:", TitleSize.h3 ) );

			List<string> settingsHeaders = new() { "Setting:", "Description:" };
			// The relative action "settings" resolves against the current path, and submitting
			// calls the loader function appended below.
			builder.AppendLine( "<form action=\"settings\" method=\"POST\" onsubmit=\"loader()\">" );
			builder.AppendLine( PageBuilder.HtmlPageAppendTable( settingsHeaders, page.GenerateSfcGeneralSettingsList() ) );
			builder.AppendLine( "<hr />" );
			// Closes the form after the Save button, so the inputs that SettingsPage generated
			// inside the table are submitted with it.
			builder.AppendLine( "  <button type=\"submit\">Save</button>  <table><tbody><tr>    <td><img src=\"/Content/AlertNote.png\"></td>    <td><ul>      <li>You must <a href=\"/secure/reboot\">rebooted</a> the SFC for the changes to take effect.</li>    </ul></td>  </tr></tbody></table></form>" );
			
			// The hidden divs with ids loader and layer are the elements that loader() shows when
			// the form is submitted; the ids must match on both sides.
			builder.Append( "\r\n" +
						"\t\t\t\t\t<div style=\"display: none;\" id=\"loader\">\r\n" +
						"\t\t\t\t\t</div>\r\n" +
						"\t\t\t\t\t<div style=\"display: none;\" id=\"layer\">\r\n" +
						"\t\t\t\t\t\t<h4>Updating settings...</h4>\r\n" +
						"\t\t\t\t\t</div>\r\n" +
						"\t\t\t\t\t<script>\r\n" +
						"\t\t\t\t\t\tfunction loader()\r\n" +
						"\t\t\t\t\t\t{\r\n" +
						"\t\t\t\t\t\t\tdocument.getElementById(\"loader\").style.display = \"block\";\r\n" +
						"\t\t\t\t\t\t\tdocument.getElementById(\"layer\").style.display = \"block\";\r\n" +
						"\t\t\t\t\t\t}\r\n" +
						"\t\t\t\t\t</script>" );

			return builder.ToString();
		}

		/// <summary>
		/// A null error shows the upload form; any non-null value, even an empty one, shows the
		/// failure view with that text and an OK button that reloads the update page by GET.
		/// </summary>
		private string ContentUpdate( string error )
		{
			StringBuilder builder = new();

			if ( error == null )
			{
				builder.AppendLine( PageBuilder.HtmlPageAppendTitle( string.Format( "Scanfield Calibrator \"{0}\" Firmware Update", GetHostname() ), TitleSize.h2 ) );
				builder.AppendLine( PageBuilder.HtmlPageAppendText( "<b>The SFC will reboot automatically after the update.</b>" ) );
				builder.AppendLine( PageBuilder.HtmlPageAppend( "<hr />" ) );
				// multipart/form-data is needed to send the file field, and accept only filters
				// what the browser's file picker offers.
				builder.AppendLine( PageBuilder.HtmlPageAppend(
					"<form action=\"update\" method=\"POST\" onsubmit=\"loader()\" enctype=\"multipart/form-data\">" +
					"<p><label>Select an update package: </label><input name=\"upload\" id=\"upload\" type=\"file\" accept=\".bz2\"/></p>" +
					"<p><button type=\"submit\">Start update</button></p>" +
					"</form>"
					) );
			}
			else
			{
				builder.AppendLine( PageBuilder.HtmlPageAppendTitle( "Unable to start update!", TitleSize.h2 ) );
				builder.AppendLine( PageBuilder.HtmlPageAppendText( error ) );

				builder.AppendLine( PageBuilder.HtmlPageAppend( "<br /><hr />" ) );
				builder.AppendLine( PageBuilder.HtmlPageAppendText(
					"<form action=\"update\" method=\"GET\" enctype=\"multipart/form-data\">" +
					"<button type=\"submit\">OK</button>" +
					"</form>"
					) );
			}

			// SHOW ANIMATED LOADER
			builder.Append( "\r\n" +
							"\t\t\t\t\t<div style=\"display: none;\" id=\"loader\">\r\n" +
							"\t\t\t\t\t</div>\r\n" +
							"\t\t\t\t\t<div style=\"display: none;\" id=\"layer\">\r\n" +
							"\t\t\t\t\t\t<h4>Upload in progress...</h4>\r\n" +
							"\t\t\t\t\t</div>\r\n" +
							"\t\t\t\t\t<script>\r\n" +
							"\t\t\t\t\t\tfunction loader()\r\n" +
							"\t\t\t\t\t\t{\r\n" +
							"\t\t\t\t\t\t\tdocument.getElementById(\"loader\").style.display = \"block\";\r\n" +
							"\t\t\t\t\t\t\tdocument.getElementById(\"layer\").style.display = \"block\";\r\n" +
							"\t\t\t\t\t\t}\r\n" +
							"\t\t\t\t\t</script>" );

			return builder.ToString();
		}


		/// <summary>
		/// Shows the update notice and a progress bar that the appended progress() script drives;
		/// CreatePage sets ScriptName to that function's name.
		/// </summary>
		private string ContentUpdateActive()
		{
			StringBuilder builder = new();

			builder.AppendLine( PageBuilder.HtmlPageAppendTitle( string.Format( "Scanfield Calibrator \"{0}\" firmware update", GetHostname() ), TitleSize.h2 ) );
			builder.AppendLine( PageBuilder.HtmlPageAppendText( "Update is now being processed: this may take several minutes." ) );
			builder.AppendLine( PageBuilder.HtmlPageAppendText( "When the update has finished, the SFC will reboot automatically." ) );
			builder.AppendLine( PageBuilder.HtmlPageAppendText( "<b>Please do not turn off the SFC until the update process has finished.</b>" ) );
			// The script looks up the ids progressBar's children progressActive, progressMarker
			// and progressLabel; the label starts at 1% to match the script's starting width of 1.
			builder.AppendLine( "<div id=\"progressBar\"><div id=\"progressActive\"></div><div id=\"progressMarker\"><div id=\"progressLabel\">1%</div></div></div>" );

			// Every 50 ms frame() counts ticks, and after more than 260 ticks (about 13 s) it
			// moves the marker up 1%, while the active bar sweeps between the marker and 100%.
			// Every 2 s update() reads /Content/update.txt: a value from 1 to 100 that differs
			// from the last one moves the marker there and resets the tick count, and a negative
			// value stops both timers and shows the server text in an alert. When the width
			// reaches 100 the page goes to the root.
			builder.AppendLine( "\r\n" +
				"\t\t\t\t<script>\r\n" +
				"\t\t\t\t\tfunction progress()\r\n" +
				"\t\t\t\t\t{\r\n" +
				"\t\t\t\t\t\tvar incr = 0;\r\n" +
				"\t\t\t\t\t\tvar lastFromServer = 0;\r\n" +
				"\t\t\t\t\t\tvar elem = document.getElementById( 'progressMarker' );\r\n" +
				"\t\t\t\t\t\tvar elem2 = document.getElementById( 'progressActive' );\r\n" +
				"\t\t\t\t\t\tvar width = 1;\r\n" +
				"\t\t\t\t\t\tvar width2 = width;\r\n" +
				"\t\t\t\t\t\tvar interval = 1;\r\n" +
				"\t\t\t\t\t\tvar id = setInterval( frame, 50 );\r\n" +
				"\t\t\t\t\t\tvar upd = setInterval( update, 2000 );\r\n" +
				"\r\n" +
				"\t\t\t\t\t\tfunction frame()\r\n" +
				"\t\t\t\t\t\t{\r\n" +
				"\t\t\t\t\t\t\tif ( width >= 100 )\r\n" +
				"\t\t\t\t\t\t\t{\r\n" +
				"\t\t\t\t\t\t\t\tclearInterval( id );\r\n" +
				"\t\t\t\t\t\t\t\tclearInterval( upd );\r\n" +
				"\t\t\t\t\t\t\t\twindow.location.href = '/';\r\n" +
				"\t\t\t\t\t\t\t}\r\n" +
				"\t\t\t\t\t\t\telse\r\n" +
				"\t\t\t\t\t\t\t{\r\n" +
				"\t\t\t\t\t\t\t\tincr++;\r\n" +
				"\t\t\t\t\t\t\t\tif( incr > 260 )\r\n" +
				"\t\t\t\t\t\t\t\t{\r\n" +
				"\t\t\t\t\t\t\t\t\tincr = 0;\r\n" +
				"\t\t\t\t\t\t\t\t\twidth++;\r\n" +
				"\t\t\t\t\t\t\t\t\telem.style.width = width + '%';\r\n" +
				"\t\t\t\t\t\t\t\t\tdocument.getElementById( 'progressLabel' ).innerHTML = width * 1 + '%';\r\n" +
				"\t\t\t\t\t\t\t\t}\r\n" +
				"\t\t\t\t\t\t\t\tif ( width2 >= 100 )\r\n" +
				"\t\t\t\t\t\t\t\t{\r\n" +
				"\t\t\t\t\t\t\t\t\tinterval = -1;\r\n" +
				"\t\t\t\t\t\t\t\t}\r\n" +
				"\t\t\t\t\t\t\t\telse if ( width2 < width )\r\n" +
				"\t\t\t\t\t\t\t\t{\r\n" +
				"\t\t\t\t\t\t\t\t\tinterval = 1;\r\n" +
				"\t\t\t\t\t\t\t\t}\r\n" +
				"\t\t\t\t\t\t\t\twidth2 = width2 + interval;\r\n" +
				"\t\t\t\t\t\t\t\telem2.style.width = width2 + '%';\r\n" +
				"\t\t\t\t\t\t\t}\r\n" +
				"\t\t\t\t\t\t}\r\n" +
				"\t\t\t\t\t\tfunction update()\r\n" +
				"\t\t\t\t\t\t{\r\n" +
				"\t\t\t\t\t\t\tvar xhttp = new XMLHttpRequest();\r\n" +
				"\t\t\t\t\t\t\txhttp.onreadystatechange = function() {\r\n" +
				"\t\t\t\t\t\t\t\tif (this.readyState == 4 && this.status == 200) {\r\n" +
				"\t\t\t\t\t\t\t\t\tvar n = parseInt(this.responseText);\r\n" +
				"\t\t\t\t\t\t\t\t\tif( n > 0 && n <= 100 && lastFromServer != n )\r\n" +
				"\t\t\t\t\t\t\t\t\t{\r\n" +
				"\t\t\t\t\t\t\t\t\t\tlastFromServer = n;\r\n" +
				"\t\t\t\t\t\t\t\t\t\tincr = 0;\r\n" +
				"\t\t\t\t\t\t\t\t\t\twidth = n;\r\n" +
				"\t\t\t\t\t\t\t\t\t\telem.style.width = width + '%';\r\n" +
				"\t\t\t\t\t\t\t\t\t\tdocument.getElementById( 'progressLabel' ).innerHTML = width * 1 + '%';\r\n" +
				"\t\t\t\t\t\t\t\t\t}\r\n" +
				"\t\t\t\t\t\t\t\t}\r\n" +
				"\t\t\t\t\t\t\t\tif( n < 0 )\r\n" +
				"\t\t\t\t\t\t\t\t{\r\n" +
				"\t\t\t\t\t\t\t\t\twidth = 101;\r\n" +
				"\t\t\t\t\t\t\t\t\tclearInterval( id );\r\n" +
				"\t\t\t\t\t\t\t\t\tclearInterval( upd );\r\n" +
				"\r\n" +
				"\t\t\t\t\t\t\t\t\talert(\r\n" +
				"\t\t\t\t\t\t\t\t\t\t'Unfortunately, an error occurred during the update procedure:\\n\\n' +\r\n" +
				"\t\t\t\t\t\t\t\t\t\tthis.responseText + '\\n\\n' +\r\n" +
				"\t\t\t\t\t\t\t\t\t\t'It is safe to re-try the update.\\n\\n' +\r\n" +
				"\t\t\t\t\t\t\t\t\t\t'The error message has been copied to the update log.\\n' +\r\n" +
				"\t\t\t\t\t\t\t\t\t\t'If you contact OBNELIN Customer Support, please include the log files\\n' +\r\n" +
				"\t\t\t\t\t\t\t\t\t\t'which you can download from the STATUS page.'\r\n" +
				"\t\t\t\t\t\t\t\t\t);\r\n" +
				"\t\t\t\t\t\t\t\t}\r\n" +
				"\t\t\t\t\t\t\t};\r\n" +
				"\t\t\t\t\t\t\txhttp.open('GET', '/Content/update.txt', true);\r\n" +
				"\t\t\t\t\t\t\txhttp.send();\r\n" +
				"\t\t\t\t\t\t}\r\n" +
				"\t\t\t\t\t}\r\n" +
				"\t\t\t\t</script>\r\n" +
				"\t\t\t\t" );
			// The returned markup holds only the function; it does nothing until the layout calls
			// progress().
			return builder.ToString();
		}

		private string ContentReboot()
		{
			StringBuilder builder = new();

			// The form posts to the relative "reboot" path, and its onsubmit starts the countdown
			// defined below.
			builder.AppendLine( PageBuilder.HtmlPageAppendTitle( string.Format( "Scanfield Calibrator \"{0}\" Reboot", GetHostname() ), TitleSize.h2 ) );
			builder.AppendLine( PageBuilder.HtmlPageAppendText( "Please stop all running jobs before rebooting." ) );
			builder.AppendLine( PageBuilder.HtmlPageAppend( "<hr />" ) );
			builder.AppendLine( PageBuilder.HtmlPageAppendText(
				"<form action=\"reboot\" onsubmit=\"loader()\" method=\"POST\">" +
				"<button type=\"submit\">Reboot</button><br />" +
				"</form>" ) );

			// On submit, loader() shows the overlay and counts 150 one-second ticks, then moves to
			// the root, leaving about two and a half minutes for the restart before the reload.
			builder.Append( "\r\n" +
							"\t\t\t\t\t<div style=\"display: none;\" id=\"loader\">\r\n" +
							"\t\t\t\t\t</div>\r\n" +
							"\t\t\t\t\t<div style=\"display: none;\" id=\"layer\">\r\n" +
							"\t\t\t\t\t\t<h4>Reboot in progress...</h4>\r\n" +
							"\t\t\t\t\t</div>\r\n" +
							"\t\t\t\t\t<script>\r\n" +
							"\t\t\t\t\t\tfunction loader()\r\n" +
							"\t\t\t\t\t\t{\r\n" +
							"\t\t\t\t\t\t\tvar incr = 0;\r\n" +
							"\t\t\t\t\t\t\tvar id = setInterval( frame, 1000 );\r\n" +
							"\r\n" +
							"\t\t\t\t\t\t\tdocument.getElementById(\"loader\").style.display = \"block\";\r\n" +
							"\t\t\t\t\t\t\tdocument.getElementById(\"layer\").style.display = \"block\";\r\n" +
							"\r\n" +
							"\t\t\t\t\t\t\tfunction frame()\r\n" +
							"\t\t\t\t\t\t\t{\r\n" +
							"\t\t\t\t\t\t\t\tif ( incr >= 150 )\r\n" +
							"\t\t\t\t\t\t\t\t{\r\n" +
							"\t\t\t\t\t\t\t\t\tclearInterval( id );\r\n" +
							"\t\t\t\t\t\t\t\t\twindow.location.href = \"/\";\r\n" +
							"\t\t\t\t\t\t\t\t}\r\n" +
							"\t\t\t\t\t\t\t\telse\r\n" +
							"\t\t\t\t\t\t\t\t{\r\n" +
							"\t\t\t\t\t\t\t\t\tincr++;\r\n" +
							"\t\t\t\t\t\t\t\t}\r\n" +
							"\t\t\t\t\t\t\t}\r\n" +
							"\t\t\t\t\t\t}\r\n" +
							"\t\t\t\t\t</script>" );
			return builder.ToString();
		}

		/// <summary>
		/// The form has no action, so the browser posts to the current URL with fields Username,
		/// Password and RememberMe, whose value is "True" when checked.
		/// </summary>
		private string ContentLogin()
		{
			StringBuilder builder = new();

			builder.AppendLine( PageBuilder.HtmlPageAppendTitle( "Please log in to access the Scanfield Calibrator WebInterface", TitleSize.h2 ) );
			builder.AppendLine( PageBuilder.HtmlPageAppendText(
				"<form method=\"post\">" +
				"<label>Username:</label>" +
				"<input type=\"text\" name=\"Username\">" +
				"<br />" +
				"<label>Password:</label>" +
				"<input name=\"Password\" type=\"password\">" +
				"<br />" +
				"<label>Remember Me:</label>" +
				"<input name=\"RememberMe\" type=\"checkbox\" value=\"True\">" +
				"<br />" +
				"<br />" +
				"<hr>" +
				"<button type=\"submit\">Login</button><br />" +
				"</form>" +
				"" ) );

			return builder.ToString();
		}

		/// <summary>
		/// Returns the fixed credentials message, which CreatePage puts in the error slot of the
		/// login page.
		/// </summary>
		private string ContentError()
		{
			StringBuilder builder = new();

			builder.AppendLine( PageBuilder.HtmlPageAppendText( "Invalid Username or Password" ) );

			return builder.ToString();
		}

		/// <summary>
		/// Posts OldPwd and NewPwd to the relative "changePwd" path, which resolves against the
		/// current path.
		/// </summary>
		private string ContentChangePwd()
		{
			StringBuilder builder = new();

			builder.AppendLine( PageBuilder.HtmlPageAppendTitle( "Change password", TitleSize.h2 ) );
			builder.AppendLine( PageBuilder.HtmlPageAppendText( "Enter your current and new passwords." ) );
			builder.AppendLine( PageBuilder.HtmlPageAppendText(
				"<form action=\"changePwd\" method=\"POST\">" +
				"<label>Old password:</label>" +
				"<input type=\"password\" name=\"OldPwd\" />" +
				"<br />" +
				"<label>New password:</label>" +
				"<input name=\"NewPwd\" type=\"password\" />" +
				"<br />" +
				"<br />" +
				"<hr>" +
				"<button type=\"submit\" >Change</button><br></form>" ) );

			return builder.ToString();
		}
	}
}

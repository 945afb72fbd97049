/*
 * Produces the rows of the general settings form. Each row holds two cell lists: the first has an
 * input control's HTML and its label, the second has one description string. Network values come
 * from one SystemSettings instance per page object, and the time zone choices come from the
 * runtime's system zone list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace OBNELIN.ScanfieldCalibrator.WebInterface.Page
{
	internal class SettingsPage
	{
		/// <summary>
		/// Created with the page object; the table builder calls GetIp on it once per build.
		/// </summary>
		private readonly SystemSettings _settings = new();


		/// <summary>
		/// Rows come in this order: DHCP, address, netmask, gateway when shown, then time zone.
		/// </summary>
		public List<List<List<string>>> GenerateSfcGeneralSettingsList()
		{
			List<List<List<string>>> model = new();

			// DHCP
			string[] netInfo = _settings.GetIp();

			// GetIp must return at least five entries: index 1 is compared, case-sensitively, to
			// "dhcp" to set the checkbox, and indexes 2 to 4 fill address, netmask and gateway.
			bool isDhcp = netInfo[1].Equals( "dhcp" );

			model.Add( new List<List<string>> { new List<string> { string.Format( "<input type=\"checkbox\" name=\"dhcp\" value=\"on\" {0}>", isDhcp ? "checked" : "" ), "Enable DHCP" }, new List<string> { "Enables/Disables the DHCP functionality of the SFC.<br />When enabled, the system requires an IP-Address from a DHCP server. When disabled the system must be configured manually.<br /><b>You should only disable DHCP if you know what you are doing.</b><br /><br /><b>Default: Enabled</b>" } } );

			//IP
			string address = netInfo[2];

			model.Add( new List<List<string>> { new List<string> { string.Format( "<input type=\"text\" name=\"ip\" value=\"{0}\" size=\"15\" >", address ), "Address" }, new List<string> { "Sets the IP-Address of the interface used for connecting to the SFC via an Ethernet cable.<br />If the field is empty or contains an invalid IPv4-Address, then DHCP will be used instead.<br /><b>Note: changing the IPv4-Address could make it impossible to re-connect to the card if you forget the address! Only change this setting if you are sure you know what you are doing.</b><br /><br /><b>Default: DHCP</b>" } } );

			// Netmask
			string netMask = netInfo[3];

			model.Add( new List<List<string>> { new List<string> { string.Format( "<input type=\"text\" name=\"nm\" value=\"{0}\" size=\"15\" >", netMask ), "Netmask" }, new List<string> { "Sets the IPv4-Netmask of the interface used for connecting to the SFC via an Ethernet cable.<br />If the field is empty or contains an invalid IPv4-Netmask, then 255.255.0.0 will be used instead.<br /><b>Note: changing the IPv4-Netmask could make it impossible to re-connect to the card if you forget the mask value! Only change this setting if you are sure you know what you are doing.</b><br /><br /><b>Default: 255.255.0.0</b>" } } );

			// Gateway
			string gateway = netInfo[4];

			// The gateway row is left out when the address text contains DHCP in any case, so the
			// table then has four rows instead of five.
			if ( !address.ToUpper().Contains( "DHCP" ) )
			{
				model.Add( new List<List<string>> { new List<string> { string.Format( "<input type=\"text\" name=\"gw\" value=\"{0}\" size=\"15\" >", gateway ), "Default Gateway" }, new List<string> { "Sets the IPv4-Address of the Default Gateway used by the SFC.<br />If the field is empty or contains an invalid IPv4-Address, then no default gateway will be used.<br /><b>Note: changing the Default Gateway could make it impossible to re-connect to the card! Only change this setting if you are sure you know what you are doing.</b><br /><br /><b>Default: (none)</b>" } } );
			}

			// Time zone
			List<string> zones = new();

			foreach ( TimeZoneInfo z in TimeZoneInfo.GetSystemTimeZones() )
			{
				zones.Add( z.Id );
			}
			// UTC is added explicitly unless the system list already holds it.
			if ( !zones.Contains( TimeZoneInfo.Utc.Id ) ) zones.Add( TimeZoneInfo.Utc.Id );
			// Sorted with the default string comparer, so the dropdown lists zone ids
			// alphabetically.
			zones.Sort();

			// Compared below with == against each zone id, so only an exact, case-sensitive match
			// becomes the selected option.
			string timezone = SystemSettings.GetTimeZone();

			StringBuilder builder = new();
			builder.Append( "<select name=\"tz\" id=\"tz\"><br />" );
			foreach ( string z in zones )
			{
				// If no id matches, no option is marked selected and the browser shows the first
				// zone.
				if ( z == timezone )
				{
					builder.Append( $"<option value=\"{z}\" selected>{z}</option>" );
				}
				else
				{
					builder.Append( $"<option value=\"{z}\">{z}</option>" );
				}
			}
			builder.Append( "</select>" );
			// The whole select element goes into the control cell of a single row, with "Time
			// Zone" as its label.
			model.Add( new List<List<string>> { new List<string> { builder.ToString(), "Time Zone" }, new List<string> { "Sets the Time Zone of the system.<br /><br /><b>Default: UTC</b>" } } );

			return model;
		}
	}
}

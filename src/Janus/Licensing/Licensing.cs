/*
 * Validates a license string against the control system's activation identifier read from the
 * console, and grants a one-time five-minute demo when that check fails. CheckLicense decodes the
 * string into numbered fields and picks the licensed MAC. It then requires that MAC, the license
 * type and a minimum version to match before marking the instance LICENSED. The first failure on
 * an instance starts a demo timer whose callback later clears validity. IsValidLicense and
 * StatusLicense report whatever state CheckLicense or that timer last left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Janus.Comms;
using Janus.Debug;
using Janus.Licensing;
using Janus.Timer;
using Crestron.SimplSharp;


namespace Janus.Licensing
{
    class Licensing
    {
        /// <summary>
        /// Uppercased value captured from the console's activation line; if nothing matches it
        /// stays empty and the license path can never succeed.
        /// </summary>
        private string _crestronMAC;
        private string _LicenseType;
        private UInt32 _LicenseVersion;
        string _LicenseMAC = "";
        private bool _isValid = false;
        private Printer _debug;
        private string _status = "UNLICENSE";
        /// <summary>
        /// Set on the first failed check so demo mode is granted at most once per instance; any
        /// later failure returns false.
        /// </summary>
        private bool _HasUseDemoMode = false;
        private AsyncTimer _DemoTimer;
        

        public string MAC
        {
            get { return _LicenseMAC; }
        }
        
        /// <summary>
        /// Returns debug system name
        /// </summary>
        public String DebugSystem { get { return _debug.Name; } }

        public Licensing()
        {
            _debug = Janus.Debug.Manager.CreatePrinter(this);
        }

        public bool CheckLicense(String l, String expectedLicenceType, UInt32 expectedLicenceVersion)
        {
            String code = "";
            _crestronMAC = "";
            
            //Get CrestronMAC
            CrestronConsole.SendControlSystemCommand("getCode", ref code);
            _debug.PrintLine(code);
            MatchCollection mc = Regex.Matches(code, @"License Activation is :(.+)\r\n");
            // Only the first match is used: the text after the colon up to CRLF, trimmed and
            // uppercased, then the loop breaks.
            foreach (Match m in mc)
            {
                GroupCollection g = m.Groups;
                _crestronMAC = g[1].ToString().Trim().ToUpper();
                break;
            }

            // A null result means the string could not be decoded and goes straight to the
            // demo-or-reject choice.
            SortedList<UInt16, string> fields = LicenceScheme.JANUS_STANDARD_DRIVERS.Decode(l);
            //check if valid license
            if(null == fields)
            {   
                //Invalid license.

                if(false == _HasUseDemoMode)
                {
                    _HasUseDemoMode = true;
                    _DemoTimer = new AsyncTimer("DemoTimer");
                    _DemoTimer.Callback += TimerCalledBack;
                    // 5*60*1000 = 300000 ms, so the demo lasts five minutes; on expiry only
                    // _isValid is cleared and _status still reads DEMO.
                    _DemoTimer.Start(5*60*1000);
                    _status = "DEMO";
                    return _isValid = true;
                }
                else
                {
                    return _isValid = false;
                }
               
            }
            else
            {
                //valid license
                string MACString = "";
                fields.TryGetValue((ushort)LicenceField.ID, out MACString);
                string ModelIDString = "";
                fields.TryGetValue((ushort)LicenceField.CONTENT_MAC, out ModelIDString);
                string licensetype = "";
                fields.TryGetValue((ushort)LicenceField.USE_TYPE, out licensetype);

                string LicenseVer = "";
                UInt32 LicenceVS = 0;

                // Convert.ToUInt16 throws on non-numeric text or values above 65535, and that
                // exception leaves CheckLicense; with no version field the version stays 0, which
                // passes only when 0 is expected.
                if(fields.TryGetValue((ushort)LicenceField.VERSION, out LicenseVer))
                {
                     LicenceVS = Convert.ToUInt16(LicenseVer);
                }
               

                // The CONTENT_MAC field wins over ID when both are present; if both are empty,
                // _LicenseMAC keeps its previous value, initially empty.
                if (!String.IsNullOrEmpty(ModelIDString)) //Check whether a mac address was passed in the licence Content field.
                {
                    _LicenseMAC = ModelIDString.ToUpper(); //Contains the allowed MAC address for the driver.
                    //Content Field used to licence in the MAC address of the control system where it should be installed.    
                }
                else if (!String.IsNullOrEmpty(MACString))
                {
                    _LicenseMAC = MACString.ToUpper(); //Mac of the control system it was generated for.
                }

                
                _LicenseVersion = LicenceVS;
                _LicenseType = licensetype;
                //Steps to make sure License is valid:
                // 1. Check MAC.  License must be generated for that MAC.

                // 2. Check Version.  
                if (String.IsNullOrEmpty(_crestronMAC) == false && _LicenseMAC == _crestronMAC && licensetype == expectedLicenceType && LicenceVS >= expectedLicenceVersion)
                {
                    // Reached only when all four tests hold, e.g. expected version 2 accepts
                    // licence version 2 or 3 but not 1; stopping the timer keeps a running demo
                    // from clearing validity later.
                    if(null != _DemoTimer)
                    {
                        _DemoTimer.Stop();
                    }
                    _status = "LICENSED";
                    return _isValid = true;
                }
                else if(false == _HasUseDemoMode)
                {
                    // Same one-time demo grant as for an undecodable string, here for a decoded
                    // license that fails the match.
                    _HasUseDemoMode = true;
                    _DemoTimer = new AsyncTimer("DemoTimer");
                    _DemoTimer.Callback += TimerCalledBack;
                    _DemoTimer.Start(5*60*1000);
                    _status = "DEMO";
                    return _isValid = true;
                }
                else
                {
                    _status = "UNLICENSED";
                    return _isValid = false;
                }
            }
        }

        /// <summary>
        /// Fires once per demo; it clears only the cached result, so IsValidLicense turns false
        /// until CheckLicense succeeds again.
        /// </summary>
        private void TimerCalledBack(AsyncTimer from)
        {
            //when demo timer is expired
            _isValid = false;
        }


        public bool IsValidLicense()
        {
            return _isValid;
        }

        public string StatusLicense()
        {
            // Logs the values stored by the last CheckLicense call before returning the status
            // text.
            _debug.PrintLine("License mac: " + _LicenseMAC + " crestron mac: " + _crestronMAC + " licenseVersion: " + _LicenseVersion + " licenceType " + _LicenseType);
            return _status;
        }
    }
}

/*
 * Controls an AV matrix switcher over TCP or a serial link. Each public setter builds a text
 * command, bounds-checks it against the current model and queues it on the message handler with a
 * timeout and a tag naming the expected reply. Replies come back through
 * OnCompleteMessageReceived, which turns routing replies into OutputToInputDelegate calls and
 * decides whether the last sent message is complete. Call setModule and SetNumberOfUnits first,
 * because the model and unit count shape every command, poll and check. Then call
 * CreateTCPConnection or CreateSerialConnection, which builds the handler that carries commands
 * and reports connection state.
 */
using System;
using Crestron.SimplSharp;
using System.Text;

using Janus;
using Janus.Debug;
using Janus.MessageHandler;

namespace AVSwitchSharp
{
    //*****************************************************************************
	public class AVSwitchCS
	{

		/// <summary>
		/// Debug printer created in the constructor; DebugSystem exposes its name.
		/// </summary>
		Printer _debug;
		/// <summary>
		/// Replaced by a new instance on every CreateTCPConnection or CreateSerialConnection call,
		/// and only those instances are subscribed to ConnectionStateChanged and opened.
		/// </summary>
		AVProConnectMsgHandler _msgHandler;
		private RxDataHandler _rxDataHandler;
        string _ConnectionType;
		string _IPAddress;
		int _port;
		/// <summary>
		/// Unit count: 0 means one unit addressed as A00, and N &gt; 0 means units A01 to A0N are
		/// queried one by one.
		/// </summary>
		int _numberOfUnits;
        /// <summary>
        /// Null until CreateSerialConnection runs; SetSerialRx dereferences it.
        /// </summary>
        private Janus.Comms.J_SerialPort _serialPort;
		/// <summary>
		/// Nullable so that "never reported" differs from "disconnected": the first OPERATIONAL
		/// report always raises CONNECTED, while a non-operational first report raises nothing.
		/// </summary>
		bool? _connected;

        public string DebugSystem { get { return _debug.Name; } }

		public StringParamDelegate ConnectionStatusDelegate { get; set; }  // Connection state name changed.  gets sent at connect and disconnect time

		public IntParamDelegate ConnectionStateDelegate { get; set; }  // Connection state changed.  gets sent at connect and disconnect time

		/// <summary>
		/// Called with output, input, device number and a type of "VIDEO", "AUDIO" or "AUDIO MV".
		/// </summary>
		public ThreeIntStringParamDelegate OutputToInputDelegate { get; set; }  // Output & Input & Type changed.

        public StringParamDelegate TheSerialTXDelegate { get; set; } //For serial connection

		private SimplSharpString _strMessage = "";
		
		/// <summary>
		/// Stays OTHER until setModule picks another model.
		/// </summary>
		private Model _ModelType = Model.OTHER;

		#region Constructor
		public AVSwitchCS()
		{
			_debug = Manager.CreatePrinter(this);
			
			_msgHandler = new AVProConnectMsgHandler(this);

		}

        /// <summary>
        /// Installed as the serial port's transmit delegate; without a TheSerialTXDelegate handler,
        /// outgoing serial data is dropped.
        /// </summary>
        private void serialOut(SimplSharpString strMessage)
        {
            if (TheSerialTXDelegate != null)
            {
                TheSerialTXDelegate(strMessage);
            }
        }

        /// <summary>
        /// Pushes inbound serial text into the port object, so CreateSerialConnection must have run
        /// first or _serialPort is null.
        /// </summary>
        public void SetSerialRx(string msg)
        {
            _serialPort.SimplRxSerialMessage(msg);
        }
		
		/// <summary>
		/// Queues one poll per unit with a 10 s timeout. For OTHER and SW62, each tag carries a
		/// "Resp:" suffix that replies are later matched against. Example: OTHER with
		/// _numberOfUnits 2 queues "A01GET OUT0 VS/EAS/MAS" tagged "A01POLL Resp:OUT9 MAS", then
		/// the same for A02.
		/// </summary>
		internal void MessageSendHeartbeat()
		{
			_debug.PrintLine("MessageSendHeartbeat _numberOfUnits " + _numberOfUnits);
            // SW62 always polls A00 whatever the unit count is.
            if (_ModelType == Model.SW62)
            {
                // Matching uses the text after "Resp:", so any reply containing "OUT2" completes
                // this poll.
                _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes("A00GET OUT0 VS\r\n"), "A00STATUS1 POLL Resp:OUT2", 10 * 1000));
            }
            else if (_ModelType == Model.OTHER)
            {
                if (_numberOfUnits == 0)
                {
                    _msgHandler.AddMessage(
                        new MessageItem(Encoding.Default.GetBytes("A00GET OUT0 VS\r\nA00GET OUT0 EAS\r\nA00GET OUT0 MAS\r\n"),
                        "A00POLL Resp:OUT9 MAS",
                        10 * 1000));
                }
                else
                {
                    // The address is "A0" plus the number, so unit 10 would produce "A010" rather
                    // than a two-character address.
                    for (int i = 1; i <= _numberOfUnits; i++)
                    {
                        _msgHandler.AddMessage(
                        new MessageItem(Encoding.Default.GetBytes("A0" + i + "GET OUT0 VS\r\nA0" +
                        i + "GET OUT0 EAS\r\nA0" + i + "GET OUT0 MAS\r\n"),
                        "A0" + i + "POLL Resp:OUT9 MAS",
                        10 * 1000));
                    }
                    
                }
            }
            else if (_ModelType == Model.MX1616)
            {
                // MX1616 tags carry no "Resp:" part, because MX1616 completion in
                // OnCompleteMessageReceived ignores the tag.
                if (_numberOfUnits == 0)
                {
                    _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes("A00GET OUT0 VS\r\nA00GET OUT0 EAS\r\nA00GET OUT0 AS\r\n"),
                        "A00POLL",
                        10 * 1000));
                }
                else
                {
                    // Per-unit MX1616 polls send only the VS and AS queries, while the A00 poll
                    // also includes EAS.
                    for (int i = 1; i <= _numberOfUnits; i++)
                    {
                        _msgHandler.AddMessage(
                        new MessageItem(Encoding.Default.GetBytes("A0" + i + "GET OUT0 VS\r\nA0" +
                        i + "GET OUT0 AS\r\n"),
                        "A0" + i + "POLL",
                        10 * 1000));
                    }
                }
            }
			
		}

		/// <summary>
		/// Sends the state name first and then the numeric state (1 connected, 0 disconnected),
		/// skipping any delegate that is not set.
		/// </summary>
		private void SendConnStatus(SimplSharpString connStatus, ushort connState)
		{
			if (ConnectionStatusDelegate != null)
				ConnectionStatusDelegate(connStatus);
			if (ConnectionStateDelegate != null)
				ConnectionStateDelegate(connState);			
		}

		/// <summary>
		/// Receives handler state changes and reports only transitions, so two OPERATIONAL reports
		/// in a row give one CONNECTED.
		/// </summary>
		private void ConnectionStateChanged(int newState, int oldState)
		{
			if (newState == MessageHandler.OPERATIONAL)
			{
				_debug.PrintLine("CONNECTED");
				// The check is true for both null (first report) and false.
				if (_connected != true)
				{
					_connected = true;
					SendConnStatus("CONNECTED", 1);
				}
			}
			else
			{
				_debug.PrintLine("DISCONNECTED");
				// If the link was never reported as connected (null), no DISCONNECTED is raised.
				if (_connected == true)
				{
					_connected = false;
					SendConnStatus("DISCONNECTED", 0);
				}
			}
		}
		
		/// <summary>
		/// Returns true when resp completes lastSent. Any reply carrying a routing keyword also
		/// raises routing callbacks, whether or not it matches. A reply counts as complete when it
		/// contains "END" (OTHER or MX1616), when it contains the tag's text after "Resp:" (OTHER
		/// or SW62), or, for MX1616, when it contains "\r" and no "CMDERR".
		/// </summary>
		internal bool OnCompleteMessageReceived(MessageItem lastSent, string resp)
		{
			bool processed = false;

			// A null message or a null tag becomes "", which skips tag matching and makes the
			// device default to 1.
			String tag = ((lastSent != null) && (lastSent.Tag != null)) ? lastSent.Tag : "";
            _debug.PrintLine("current tag " + tag);

            _debug.PrintLine("resp length " + resp.Length);
            _debug.PrintLine("resp " + resp);

            if (_ModelType == Model.OTHER || _ModelType == Model.MX1616)
            {
                if (resp.Contains("END"))
                {                    
                    _debug.PrintLine("message processed 1");
                    processed = true;
                }                
            }
            //check if an output has changed  
            if ((resp.Contains("VS") && !resp.Contains("QVW")) || resp.Contains("AS") || resp.Contains("EAS") || resp.Contains("MAS"))
            {
                // "QVW VS" replies (multiview source) are excluded from routing parsing even
                // though they contain VS. The two characters after "OUT" and after "IN" are parsed
                // as numbers. Example: "OUT3 VS IN12" gives output "3 " and input "12";
                // Convert.ToUInt16 accepts the trailing space, so the result is 3 and 12.
                int o = resp.IndexOf("OUT") + "OUT".Length;
                int i = resp.IndexOf("IN") + "IN".Length;
                //Resp:OUT# TYPE IN#
                ushort output = Convert.ToUInt16(resp.Substring(o, 2));
                ushort input = Convert.ToUInt16(resp.Substring(i, 2));            
                SimplSharpString type = "";
                string devNum = "";
                if (!(string.IsNullOrEmpty(tag)))
                {
                    // The device comes from the third character of the last sent tag, not from the
                    // reply; for example, "A02SET OUT3 VS ..." gives device 2.
                    devNum = tag.Substring(2, 1);//Ax where x is device number
                }
                else
                {
                    devNum = "1";
                }
                ushort device = Convert.ToUInt16(devNum);
         
                if (OutputToInputDelegate != null)
                {
                    // The order matters: "MAS" contains "AS", so MAS must be tested before the
                    // EAS/AS branch, or multiview audio would be labelled "AUDIO".
                    if (resp.Contains("VS"))
                    {
                        type = "VIDEO";
                    }
                    else if (resp.Contains("MAS"))
                    {
                        type = "AUDIO MV";
                    }
                    else if (resp.Contains("EAS") || resp.Contains("AS"))
                    {
                        type = "AUDIO";
                    }
                }
                
                // Output 0 means all outputs and is fanned out as one callback per output: 1 to 9
                // for OTHER and 1 to 16 for MX1616. SW62 gets no callback for output 0.
                if (output == 0)//All outputs
                {
                    if (OutputToInputDelegate != null)
                    {
                        if (_ModelType == Model.OTHER)
                        {
                            for (ushort i2 = 1; i2 < 10; i2++)
                            {
                                OutputToInputDelegate(i2, input, device, type);
                            }
                        }
                        else if (_ModelType == Model.MX1616)
                        {
                            for (ushort i2 = 1; i2 < 17; i2++)
                            {
                                OutputToInputDelegate(i2, input, device, type);
                            }
                        }
                    }
                }
                else
                {
                    _debug.PrintLine(output.ToString() + ", " + input.ToString() + ", " + device.ToString() + ", " + type.ToString());
                    if (OutputToInputDelegate != null)
                    {
                        OutputToInputDelegate(output, input, device, type);
                    }
                }
            }
            //check if the received message matches an outstanding message            
            if (!string.IsNullOrEmpty(tag) && (_ModelType == Model.OTHER || _ModelType == Model.SW62))
            {
                _debug.PrintLine("compare resp: " + resp);
                // Takes everything after "Resp:" in the tag and looks for it anywhere in resp.
                // Example: the tag "A01SET OUT3 VS Resp:OUT3 VS" completes on any reply containing
                // "OUT3 VS".
                if ( resp.Contains(tag.Substring(tag.IndexOf("Resp:")+ ("Resp:".Length), (tag.Length - (tag.IndexOf("Resp:")+"Resp:".Length)))))
                {                                       
                    _debug.PrintLine("message processed 2");
                    processed = true;
                }
            }
            else if (_ModelType == Model.MX1616 && resp.Contains("\r") && !resp.Contains("CMDERR"))
            {                
                // MX1616 always reaches this branch, because the branch before it requires OTHER
                // or SW62.
                _debug.PrintLine("message processed3 ");
                processed = true;                
            }

			return processed;
		}

		#endregion

        #region ioStuff

        /// <summary>
        /// Only commands whose first word contains "debug", in any case, are passed to Manager; all
        /// other commands are ignored.
        /// </summary>
        public void ConsoleCommand(SimplSharpString cmd)
		{
			string[] parsedCommand = cmd.ToString().Split(' ');
			if (parsedCommand[0].ToLower().Contains("debug"))
			{
				Manager.ConsoleCommand(parsedCommand);
				_debug.PrintLine("Debugging has been enabled");
			}
		}

        /// <summary>
        /// Maps 0 to SW62 and 2 to MX1616; every other value, including 1, selects OTHER.
        /// </summary>
        public void setModule(ushort devNum)
        {
            if (devNum == 0)
            {
                _ModelType = Model.SW62;
            }
            else if (devNum == 2)
            {
                _ModelType = Model.MX1616;
            }
            else
            {
                _ModelType = Model.OTHER; //lets assume this till the end
            }

        }

        /// <summary>
        /// Queries the same state as the heartbeat, but sends one message per query type so that
        /// each has its own tag and timeout. Example: OTHER with one unit at A00 queues VS, EAS and
        /// MAS queries tagged STATUS1 to STATUS3, each expecting "OUT9" plus its type.
        /// </summary>
        public void GetStatus()
		{
            _debug.PrintLine("MessageSendHeartbeat _numberOfUnits " + _numberOfUnits);
            if (_ModelType == Model.SW62)
            {
                _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes("A00GET OUT0 VS\r\n"), "A00STATUS1 Resp:OUT2 VS", 10 * 1000));
            }
            else if (_ModelType == Model.OTHER)
            {
                if (_numberOfUnits == 0)
                {
                    _msgHandler.AddMessage(
                        new MessageItem(Encoding.Default.GetBytes("A00GET OUT0 VS\r\n"),
                        "A00STATUS1 Resp:OUT9 VS",
                        10 * 1000));
                    _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes("A00GET OUT0 EAS\r\n"), "A00STATUS2 Resp:OUT9 EAS", 10 * 1000));
                    _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes("A00GET OUT0 MAS\r\n"), "A00STATUS3 Resp:OUT9 MAS", 10 * 1000));
                }
                else
                {
                    for (int i = 1; i <= _numberOfUnits; i++)
                    {
                        _msgHandler.AddMessage(
                        new MessageItem(Encoding.Default.GetBytes("A0" + i + "GET OUT0 VS\r\n"),
                        "A0" + i + "STATUS1 Resp:OUT9 VS", 10 * 1000));
                        _msgHandler.AddMessage(
                        new MessageItem(Encoding.Default.GetBytes("A0" + i + "GET OUT0 EAS\r\n"),
                            "A0" + i + "STATUS2 Resp:OUT9 EAS", 10 * 1000));
                        _msgHandler.AddMessage(
                        new MessageItem(Encoding.Default.GetBytes("A0" + i + "GET OUT0 MAS\r\n"),
                            "A0" + i + "STATUS3 Resp:OUT9 MAS", 10 * 1000));
                    }
                }

            }
            else if (_ModelType == Model.MX1616)
            {
                if (_numberOfUnits == 0)
                {
                    _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes("A00GET OUT0 VS\r\n"), "A00STATUS1 Resp:OUT9 VS", 10 * 1000));
                    _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes("A00GET OUT0 AS IN\r\n"), "A00STATUS2 Resp:OUT9 AS", 10 * 1000));
                }
                else
                {
                    for (int i = 1; i <= _numberOfUnits; i++)
                    {
                        _msgHandler.AddMessage(
                        new MessageItem(Encoding.Default.GetBytes("A0" + i + "GET OUT0 VS\r\n"),
                        "A0" + i + "STATUS1 Resp:OUT9 VS", 10 * 1000));
                        _msgHandler.AddMessage(
                        new MessageItem(Encoding.Default.GetBytes("A0" + i + "GET OUT0 AS IN\r\n"),
                            "A0" + i + "STATUS1 Resp:OUT9 AS", 10 * 1000));

                    }
                }
            }
		}

		/// <summary>
		/// Routes input to output on unit devNum after per-model range checks. SW62 allows outputs
		/// 0 to 2 and inputs 1 to 6. OTHER allows outputs 0 to 9 and inputs 1 to 10. MX1616 allows
		/// outputs 0 to 16, inputs 1 to 16 and devices up to 3. Example: output 3, input 5, device
		/// 1, "VIDEO" sends "A01SET OUT3 VS IN5\r\n", which completes on a reply containing "OUT3
		/// VS".
		/// </summary>
		public void SetOutputToInput(ushort output, ushort input, ushort devNum, SimplSharpString type)
		{
		   _debug.PrintLine("SetOutputToInput");
            if (_ModelType == Model.SW62)
            {
                if (output < 0 || output > 2 || input < 1 || input > 6 || devNum < 0 || devNum > 9)
                {
                    _debug.PrintLine("Input and/or output out of bounds");
                    return;
                }
            }
            else if (_ModelType == Model.OTHER)
            {
                if (output < 0 || output > 9 || input < 1 || input > 10 || devNum < 0 || devNum > 9)
                {
                    _debug.PrintLine("Input and/or output out of bounds");
                    return;
                }
            }
            else if (_ModelType == Model.MX1616)
            {
                if (output < 0 || output > 16 || input < 1 || input > 16 || devNum < 0 || devNum > 3)
                {
                    _debug.PrintLine("Input and/or output out of bounds");
                    return;
                }
            }

            string converted = type.ToString();
            string tag = "";
            string command = "A0" + devNum + "SET OUT" + output;
            if (converted == "VIDEO")
            {
                command += " VS IN" + input + "\r\n";
                tag = "A0" + devNum + "SET OUT" + output + " VS Resp:OUT" + output + " VS";
            }
            else if (converted == "AUDIO")
            {
                // "AUDIO" maps to the AS keyword on MX1616 and to EAS on the other models,
                // matching the keywords the reply parser recognises.
                if (_ModelType == Model.MX1616)
                {
                    command += " AS IN" + input + "\r\n";
                    tag = "A0" + devNum + "SET OUT" + output + " AS Resp:OUT" + output + " AS";
                }
                else
                {
                    command += " EAS IN" + input + "\r\n";
                    tag = "A0" + devNum + "SET OUT" + output + " EAS Resp:OUT" + output + " EAS";
                }
                
            }
            else if (converted == "AUDIO MV")
            {
                command += " MAS IN" + input + "\r\n";
                tag = "A0" + devNum + "SET OUT" + output + " MAS Resp:OUT" + output + " MAS";
            }                            

            _debug.PrintLine("Queueing = " + command);
            // Set commands use a 5 s timeout, while polls use 10 s.
            _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes(command), tag, 5000));

		}

        /// <summary>
        /// Range checks apply only when the model is MX1616. A status of 0 sends OFF, and any other
        /// value sends ON.
        /// </summary>
        public void SetHDMIstreamMX1616(ushort output, ushort status, ushort devNum)
        {
            if (_ModelType == Model.MX1616)
            {
                if (output < 0 || output > 16 || devNum < 0 || devNum > 9)
                {
                    _debug.PrintLine("Input and/or output out of bounds");
                    return;
                }
            }
            string converted = "ON";
            if (status == 0){ converted = "OFF"; }            

            string command = "A0" + devNum + "SET OUT" + output + " HP STREAM " + converted + "\r\n";
            _debug.PrintLine("Queueing = " + command);
            _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes(command), "A0" + devNum + "SET OUT" + output + " HP STREAM Resp:OUT" + output + " HP STREAM", 5000));

        }

        /// <summary>
        /// Frames a pass-through message: the header gives the output, msg.Length and the baud
        /// rate, then msg follows on its own line. Example: output 2, "PWR", device 1, baud 9600
        /// gives "A01SET RS PTH OUT2 LEN3 BR9600\rPWR\r". The null tag leaves completion to the
        /// model's tagless rules.
        /// </summary>
        public void SendPassthroughMX1616(ushort output, string msg, ushort devNum, ushort Baud)
        {
            if (_ModelType == Model.MX1616)
            {
                if (output < 0 || output > 16 || devNum < 0 || devNum > 9)
                {
                    _debug.PrintLine("Input and/or output out of bounds");
                    return;
                }
            }
            string command = "A0" + devNum + "SET RS PTH OUT" + output + " LEN" + msg.Length + " BR" + Baud.ToString() + "\r" + msg + "\r";
            _debug.PrintLine("Queueing = " + command);
            _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes(command), null, 5000));
        }

        /// <summary>
        /// Same as SetHDMIstreamMX1616, but uses the TP STREAM keyword; status 0 gives OFF, and any
        /// other value gives ON.
        /// </summary>
        public void SetHDBTstreamMX1616(ushort output, ushort status, ushort devNum)
        {
            if (_ModelType == Model.MX1616)
            {
                if (output < 0 || output > 16 || devNum < 0 || devNum > 9)
                {
                    _debug.PrintLine("Input and/or output out of bounds");
                    return;
                }
            }
            string converted = "ON";
            if (status == 0) { converted = "OFF"; }

            string command = "A0" + devNum + "SET OUT" + output + " TP STREAM " + converted + "\r\n";
            _debug.PrintLine("Queueing = " + command);
            _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes(command), "A0" + devNum + "SET OUT" + output + " TP STREAM Resp:OUT" + output + " TP STREAM", 5000));

        }

        /// <summary>
        /// Ranges are checked for OTHER (outputs 0 to 9) and MX1616 (0 to 16); SW62 is sent
        /// unchecked. Status 0 gives DIS, and any other value gives EN.
        /// </summary>
        public void SetAudioExEnDis(ushort output, ushort status, ushort devNum)
        {
            if (_ModelType == Model.OTHER)
            {
                if (output < 0 || output > 9 || devNum < 0 || devNum > 9)
                {
                    _debug.PrintLine("Input and/or output out of bounds");
                    return;
                }
            }
            else if (_ModelType == Model.MX1616)
            {
                if (output < 0 || output > 16 || devNum < 0 || devNum > 9)
                {
                    _debug.PrintLine("Input and/or output out of bounds");
                    return;
                }
            }

            string converted = "EN";
            if (status == 0)
            { converted = "DIS";    }

            string command = "A0" + devNum + "SET OUT" + output + " EXA " + converted + "\r\n";

            _debug.PrintLine("Queueing = " + command);
            _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes(command), "A0" + devNum + "SET OUT" + output + " EXA Resp:OUT" + output + " EXA", 5000));
        }

        /// <summary>
        /// Only modes 0 to 2 are accepted; devNum is not range-checked.
        /// </summary>
        public void SetAudioExSetting(ushort mode, ushort devNum)
        {
            if (mode < 0 || mode > 2)
            {
                _debug.PrintLine("mode index out of bounds");
                return;
            }
            string command = "A0" + devNum + "SET EXA MODE" + mode + "\r\n";
            _debug.PrintLine("Queueing = " + command);
            _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes(command), "A0" + devNum + "SET EXA MODE" + mode + " Resp:EXA MODE", 5000));
        }

        /// <summary>
        /// The command and the tag use the same double space in "EXAMX  MODE", and reply matching
        /// compares that text literally.
        /// </summary>
        public void SetAudioExModeMX1616(ushort mode, ushort devNum)
        {
            if (mode < 0 || mode > 2)
            {
                _debug.PrintLine("mode index out of bounds");
                return;
            }
            string command = "A0" + devNum + "SET EXAMX  MODE" + mode + "\r\n";
            _debug.PrintLine("Queueing = " + command);
            _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes(command), "A0" + devNum + "SET EXAMX  MODE" + mode + " Resp:EXAMX  MODE", 5000));
        }
		
		 public void SetMVSetting(SimplSharpString data, SimplSharpString type, ushort devNum)
		{
			 string par = data.ToString();
			 string converted = type.ToString();
			 string command = "A0" + devNum + "SET ";
             string part = "";
             string tag = "";
			 if (converted == "MODE"){part = "MVW MODE" + par + "\r\n"; tag = "A0" + devNum + "SET MV MODE Resp:MVW MODE";}
			 else if (converted == "WIDTH"){part = "BLW " + par + "\r\n"; tag = "A0" + devNum + "SET MV BORDER WIDTH Resp:BLW"; }
			 else if (converted == "SOURCE"){string newPar = par.Replace(",", "."); part = "QVW VS " + newPar + "\r\n"; tag = "A0" + devNum + "SET MV SOURCE Resp:QVW VS"; }
			 else if (converted == "COLOR"){string newPar = par.Replace(",", "."); part = "BLC " + newPar + "\r\n"; tag = "A0" + devNum + "SET MV BORDER COLOR Resp:BLC"; }
			 command += part;
			 _debug.PrintLine(command);
             _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes(command), tag, 5000));
		}
       
        /// <summary>
        /// Accepts only 0 (OFF) and 1 (ON).
        /// </summary>
        public void SetKeylock(ushort state, ushort devNum)
        {
            if (state < 0 || state > 1)
            {
                _debug.PrintLine("Incorrect command");
                return;
            }
            //Only takes ON / OFF
            string command = "A0" + devNum + "SET KEY LOCK ";
            if (state == 1){command += "ON\r\n";}
            else {command += "OFF\r\n";}
            _debug.PrintLine("Queueing = " + command);
            _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes(command), "A0" + devNum + "SET KEY LOCK Resp:KEY LOCK", 5000));
        }

        /// <summary>
        /// Accepts channels 0 to 9; completion is matched on "PVW IN".
        /// </summary>
        public void SetPrevChannel(ushort chan, ushort devNum)
        {
            if (chan < 0 || chan > 9)
            {
                _debug.PrintLine("Input and/or output out of bounds");
                return;
            }
            string command = "A0" + devNum + "SET PVW IN" + chan + "\r\n";
            _debug.PrintLine("Queueing = " + command);
            _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes(command), "A0" + devNum + "SET PVW" + chan + " Resp:PVW IN", 5000));
        }

		 /// <summary>
		 /// DISPLAY sends "DP MODE&lt;mode&gt;", and TIME sends "ON T&lt;mode&gt;"; mode is not
		 /// range-checked.
		 /// </summary>
		 public void SetLcdSetting(ushort mode, SimplSharpString type, ushort devNum)
		{
			 string converted = type.ToString();
			 string command = "A0" + devNum + "SET LCD ";
             string part = "";
             string tag = "";
			 if (converted == "DISPLAY"){part +=  "DP MODE" + mode.ToString(); tag = "A0" + devNum + "SET LCD DP Resp:LCD DP";}
             else if (converted == "TIME"){part += "ON T" + mode.ToString(); tag = "A0" + devNum + "SET LCD TIME Resp:LCD ON";}                        
			 part += "\r\n";
			 command += part;			 
			 _debug.PrintLine(command);
			 _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes(command), tag, 5000));
		}

        /// <summary>
        /// The preset number is appended to "VW SSM" unchecked; completion needs "VW SSM" in the
        /// reply.
        /// </summary>
        public void SetVideoWallPreset(ushort preset, ushort devNum)
		{
            string theCmd = "A0" + devNum + "SET VW SSM" + preset + "\r\n";
            _debug.PrintLine("Queueing = " + theCmd);
            _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes(theCmd), "A0" + devNum + "SET VW SSM Resp:VW SSM", 5000));
		}
        /// <summary>
        /// The preset number is appended to "VW PSM" unchecked; completion needs "VW PSM" in the
        /// reply.
        /// </summary>
        public void RecallVideoWallPreset(ushort preset, ushort devNum)
        {
            string theCmd = "A0" + devNum + "SET VW PSM" + preset + "\r\n";
            _debug.PrintLine("Queueing = " + theCmd);
            _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes(theCmd), "A0" + devNum + "SET VW PSM Resp:VW PSM", 5000));
        }

        /// <summary>
        /// cmd is sent verbatim after the unit address, so it must contain the command word itself;
        /// any reply containing "VW" completes it.
        /// </summary>
        public void SetVideoWall(SimplSharpString cmd, ushort devNum)
        {
            string theCmd = "A0" + devNum + cmd.ToString() + "\r\n";
            _debug.PrintLine("Queueing = " + theCmd);
            _msgHandler.AddMessage(new MessageItem(Encoding.Default.GetBytes(theCmd), "A0" + devNum + "SET VW Resp:VW", 5000));
        }
		#endregion
        /// <summary>
        /// After the address check, a new handler is built on a TCP client, subscribed to state
        /// changes and then opened. Subscribing before OpenComms means state changes raised while
        /// opening still reach ConnectionStateChanged.
        /// </summary>
        public void CreateTCPConnection(string Ip_Address, ushort Port)
        {            
            if (!validateIPv4Address(Ip_Address))
            {
                _debug.PrintLine("WyreStorm_H2x::CreateTCPConnection: Bad address passed as argument - " + Ip_Address);
                return;
            }
            Janus.Comms.TCPSocketClient theTCP = new Janus.Comms.TCPSocketClient();

            theTCP.Initialise(Ip_Address, Port, 32000);
            // This new handler is the one later commands are queued on.
            _msgHandler = new AVProConnectMsgHandler(this);
            _msgHandler.onConnectStateChanged += ConnectionStateChanged;
            _msgHandler.Initialize(theTCP);
            _msgHandler.OpenComms();

            CreateConnection();
        }

        /* 
         * Serial Port Communication
         */
        public void CreateSerialConnection()
        {
            // Outgoing bytes leave through serialOut and TheSerialTXDelegate, and incoming text
            // must be fed in with SetSerialRx. The handler is rebuilt and wired the same way as
            // for TCP.
            _serialPort = new Janus.Comms.J_SerialPort();
            _serialPort.SerialTxDelegate = serialOut;
            _debug.PrintLine("Serial connection created");
            _msgHandler = new AVProConnectMsgHandler(this);
            _msgHandler.onConnectStateChanged += ConnectionStateChanged;
            _msgHandler.Initialize(_serialPort);
            _msgHandler.OpenComms();

            CreateConnection();
        }

		/// <summary>
		/// Read by MessageSendHeartbeat and GetStatus when they build per-unit queries.
		/// </summary>
		public void SetNumberOfUnits(ushort num)
		{
            _debug.PrintLine("MessageSendHeartbeat num " + num);
            _numberOfUnits = num;
		}

        private void CreateConnection()
        {
        }

        private bool validateIPv4Address(string address)
        {
            System.Text.RegularExpressions.Regex regexIP = new System.Text.RegularExpressions.Regex(
            "^\\d{1,3}(\\.\\d{1,3}){3}$");

            return regexIP.Match(address).Success;
        }
		
		#region Public Enums/Delegates
		/// <summary>
		/// Chosen through setModule: 0 gives SW62, 2 gives MX1616 and any other value gives OTHER.
		/// </summary>
		public enum Model { SW62, OTHER, MX1616 }

		public delegate void IntParamDelegate(ushort value);

		public delegate void IntArrayParamDelegate(ushort[] array);
		
		public delegate void StringParamDelegate(SimplSharpString str);

		public delegate void TwoIntParamDelegate(ushort value1, ushort value2);
		
		/// <summary>
		/// Used by OutputToInputDelegate in the order output, input, device, type.
		/// </summary>
		public delegate void ThreeIntStringParamDelegate(ushort value1, ushort value2, ushort value3, SimplSharpString value4);
		
		public delegate void TwoIntStringParamDelegate(ushort input1, ushort input2, SimplSharpString value2);	
		#endregion
	}
}

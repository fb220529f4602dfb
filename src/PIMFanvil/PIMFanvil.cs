/*
 * Connects the application to a phone that it controls over HTTP. At startup it loads connection
 * settings and a phonebook from XML files in the application's Settings folder. It also starts an
 * HTTP listener, which receives the phone's callback requests and turns them into call-state
 * changes and events. Commands go the other way: key presses are sent as HTTP queries, and Setup
 * logs into the phone's web pages to post the callback URLs that point back at that listener. One
 * CURRENTCALL record, guarded by a lock, tracks a single call, and a busy flag lets only one
 * outgoing HTTP exchange run at a time.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using System.Xml;
using System.Threading.Tasks;
using System.Threading;
using Turnpike2;

namespace PIMFanvil
{
    #region Configuration
    /// <summary>
    /// Connection settings for the phone. Scheme, Host, Port and Path build the request URIs, and
    /// User and Password serve both the web login and the credentials sent with key commands.
    /// </summary>
    [Serializable]
    public class Configuration
    {
        public string Scheme { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Path { get; set; }
        public string User { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Writes this object to Settings/Configuration.xml under the application base directory.
        /// Every exception is swallowed, for example a missing Settings folder, so the caller gets
        /// no sign that nothing was written.
        /// </summary>
        public void Serialize()
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(Configuration));
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;         // отступы в xml документе
                settings.NewLineOnAttributes = true;    //каждый атрибут с новой строки
                XmlWriter writer = XmlWriter.Create(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "Configuration.xml"), settings);
                ser.Serialize(writer, this);
                writer.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ignores this instance's values and returns a new object read from filename, or from the
        /// default Settings/Configuration.xml when filename is null or empty. Any read or parse
        /// failure is swallowed and yields null, so callers must check the result.
        /// </summary>
        public Configuration Deserialize(string filename = "")
        {
            Configuration mi = null;
            try
            {
                if (string.IsNullOrEmpty(filename))
                    filename = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "Configuration.xml");

                XmlSerializer ser = new XmlSerializer(typeof(Configuration));
                using XmlReader reader = XmlReader.Create(filename);
                mi = ser.Deserialize(reader) as Configuration;
                reader.Close();
            }
            catch (Exception)
            {
            }
            return mi;
        }
    }
    #endregion

    #region Phonebook
    [Serializable]
    public class PhonebookItem
    {
        // Международная форма
        public string Recipient { get; set; }
        public string Number { get; set; }

        public PhonebookItem()
        {
        }
    }

    [Serializable]
    public class Phonebook
    {
        /// <summary>
        /// With XmlElement, each array entry is written as a repeated PhonebookItem element
        /// directly under the root, with no wrapping container element.
        /// </summary>
        [XmlElement("PhonebookItem")]
        public PhonebookItem[] PhonebookItems { get; set; }

        public void Serialize()
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(Phonebook));
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;         // отступы в xml документе
                settings.NewLineOnAttributes = true;    //каждый атрибут с новой строки
                XmlWriter writer = XmlWriter.Create(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "Phonebook.xml"), settings);
                ser.Serialize(writer, this);
                writer.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns a new Phonebook read from Settings/Phonebook.xml, or null on any failure; the
        /// constructor replaces null with an empty phonebook.
        /// </summary>
        public Phonebook Deserialize()
        {
            Phonebook mi = null;
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(Phonebook));
                using XmlReader reader = XmlReader.Create(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "Phonebook.xml"));
                mi = ser.Deserialize(reader) as Phonebook;
                reader.Close();
            }
            catch (Exception)
            {
            }
            return mi;
        }
    }
    #endregion

    public class PIMFanvil
    {
        /// <summary>
        /// The one tracked call. An id of -1 means no call. Calling is true from the first callback
        /// until the call is established or ends. IcomingCall is not cleared when a call ends, so
        /// it keeps the last call's direction until the next call sets it.
        /// </summary>
        public class CURRENTCALL
        {
            public string Number;
            public int id;
            public bool Established;
            public bool IcomingCall;
            public bool Calling;
            public CURRENTCALL()
            {
                id = -1;
                Established = false;
                IcomingCall = false;
                Calling = false;
            }
        }

        #region Events
        /// <summary>
        /// Call events are raised on thread-pool tasks, not on the caller's thread, so subscribers
        /// that touch a UI must marshal the call themselves.
        /// </summary>
        public delegate void SDEventHandler(object sender, String number);
        public delegate void SDErrorEventHandler(object sender, String error);
        public delegate void SimlpeEventHandler();
        public delegate void LogMessageEventHandler(object sender, String message);
        public event SDEventHandler IncomingCall;
        public event SDEventHandler OutcomingCall;
        public event SDEventHandler TerminateCall;
        public event SDEventHandler CallEstablished;
        public event SDEventHandler SelfNumber;
        public event SimlpeEventHandler MuteEvent;
        public event SimlpeEventHandler UnmuteEvent;
        public event SDErrorEventHandler CallError;
        public event LogMessageEventHandler LogMessage;
        #endregion

        private Phonebook PB;
        private Configuration config;
        /// <summary>
        /// Form fields that Setup fills and SendConfig posts to actionURL.htm. This is a different
        /// collection from the local login fields that share its name inside the request methods.
        /// </summary>
        NameValueCollection values = new NameValueCollection();

        private CURRENTCALL CurrentCall;
        /// <summary>
        /// Guards the CurrentCall fields, which the listener-thread callbacks and the public Dial
        /// and Hangup checks all touch.
        /// </summary>
        Object locker;

        /// <summary>
        /// Only one outgoing HTTP exchange runs at a time. A command issued while busy is true is
        /// not queued: it is rejected through CallError. Every get and set is traced.
        /// </summary>
        private bool _busy = false;
        private bool busy { get { Trace.WriteLine("GET ->" + _busy.ToString()); return _busy; }
                            set { _busy = value; Trace.WriteLine("SET ->" + _busy.ToString()); } }

        /// <summary>
        /// The config field may end up null when the settings file is missing; later methods then
        /// report "Invalid config file." The ServicePointManager settings are process-wide and
        /// affect every HTTP connection: one connection per endpoint, a 10 ms idle time, and TLS
        /// 1.2 only.
        /// </summary>
        public PIMFanvil()
        {
            PB = new Phonebook();
            config = new Configuration();
            config = config.Deserialize();
            PB = PB.Deserialize() ?? new Phonebook() { PhonebookItems = new PhonebookItem[0] };

            HttpServer HttpSrv = new HttpServer();
            HttpSrv.ServerEvent += new HttpServer.ServerEventHandler(HttpSrv_ServerEvent);
            // CurrentCall and locker are created before StartListen because the request handler
            // uses both as soon as the first request arrives.
            CurrentCall = new CURRENTCALL();
            locker = new Object();
            HttpSrv.StartListen();
            ServicePointManager.DefaultConnectionLimit = 1;
            ServicePointManager.MaxServicePointIdleTime = 10;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Records an incoming call only when no call is tracked. A second call that arrives during
        /// an active one is ignored and raises no event.
        /// </summary>
        private async void InCall(int id, String number)
        {
            lock (locker)
            {
                if (CurrentCall.id != -1)
                    return;
                CurrentCall.id = id;
                CurrentCall.Number = number;
                CurrentCall.Established = false;
                CurrentCall.IcomingCall = true;
                CurrentCall.Calling = true;
            }

            // The lock section above runs synchronously, so the state is already updated when the
            // listener answers OK. The event is then raised on a pool task outside the lock, and
            // the listener thread does not wait for handlers.
            await Task.Factory.StartNew(() =>
            {
                    IncomingCall?.Invoke(this, number);
                    return 0;
            });
        }

        private async void SendLog(String message)
        {
            await Task.Factory.StartNew(() =>
            {
                LogMessage?.Invoke(this, message);
                return 0;
            });
        }

        /// <summary>
        /// Same as InCall, but marks the call as outgoing.
        /// </summary>
        private async void OutCall(int id, String number)
        {
            lock (locker)
            {
                if (CurrentCall.id != -1)
                    return;
                CurrentCall.id = id;
                CurrentCall.Number = number;
                CurrentCall.Established = false;
                CurrentCall.IcomingCall = false;
                CurrentCall.Calling = true;
            }
            
            await Task.Factory.StartNew(() =>
            {
                OutcomingCall?.Invoke(this, number);
                return 0;
            });

        }

        /// <summary>
        /// Clears the state only when id matches the tracked call, so termination reports for
        /// ignored or unknown calls are dropped. An id that failed to parse arrives as 0.
        /// </summary>
        private async void TermCall(int id)
        {
            string number;
            lock (locker)
            {
                if (CurrentCall.id == -1 || CurrentCall.id != id)
                    return;
                CurrentCall.id = -1;
                number = CurrentCall.Number;
                CurrentCall.Number = "";
                CurrentCall.Established = false;
                CurrentCall.Calling = false;
            }

            await Task.Factory.StartNew(() =>
            {
                TerminateCall?.Invoke(this, number);
                return 0;
            });
        }

        /// <summary>
        /// Clears whatever call is tracked, whatever its id, when the phone reports it has gone
        /// idle. If TermCall has already cleared the call, nothing is raised, so TerminateCall
        /// fires only once for a call that ends through both paths.
        /// </summary>
        private async void BusyToIdle()
        {
            string number;
            lock (locker)
            {
                if (CurrentCall.id == -1)
                    return;
                CurrentCall.id = -1;
                number = CurrentCall.Number;
                CurrentCall.Number = "";
                CurrentCall.Established = false;
                CurrentCall.Calling = false;
            }
            await Task.Factory.StartNew(() =>
            {
                TerminateCall?.Invoke(this, number);
                return 0;
            });
        }

        /// <summary>
        /// No mute state is stored; the request is only turned into MuteEvent or UnmuteEvent.
        /// </summary>
        private async void OnMute(bool mute)
        {
            await Task.Factory.StartNew(() =>
            {
                if (mute)
                    MuteEvent?.Invoke();
                else
                    UnmuteEvent?.Invoke();
                return 0;
            });
        }

        /// <summary>
        /// Applies only to the tracked id. It sets Established, clears Calling and keeps the number
        /// for the event.
        /// </summary>
        private async void CallEst(int id)
        {
            string number;
            lock (locker)
            {
                if (CurrentCall.id == -1 || CurrentCall.id != id)
                    return;
                CurrentCall.id = id;
                CurrentCall.Established = true;
                CurrentCall.Calling = false;
                number = CurrentCall.Number;
            }

            await Task.Factory.StartNew(() =>
            {
                CallEstablished?.Invoke(this, number);
                return 0;
            });
        }

        /// <summary>
        /// Runs on the listener thread for each authenticated request and dispatches on OP,
        /// ignoring case. Each call-state method updates state synchronously before its first
        /// await, so the state change is in place before the OK answer is written.
        /// </summary>
        private void HttpSrv_ServerEvent(object sender, HttpServerEventArgs e)
        {
            // A missing or empty OP gets a 400 error answer and is not logged.
            string op = e.Query["OP"];
            if (string.IsNullOrEmpty(op))
            {
                HttpServer.SendErrorAnswer(e.context, op, "Неверный запрос", 400);
                return;
            }

            SendLog("Receive: " + e.context.Request.RawUrl);
            switch (op.ToUpper())
            {
            case "IDLETOBUSY":
                HttpServer.SendOkAnswer(e.context, op, "OK");
                break;
            case "BUSYTOIDLE":
                BusyToIdle();
                HttpServer.SendOkAnswer(e.context, op, "OK");
                break;
            // A user value such as "sip:123@host" is cut to the text between the first ':' and the
            // first '@', giving "123". Values without that shape are kept as they are. A missing
            // or non-numeric id parses to 0.
            case "IN_CALL":
                string num = e.Query["user"];
                string str_id = e.Query["id"];
                int id;
                int.TryParse(str_id, out id);
                int pos = num.IndexOf(':');
                int pos2 = num.IndexOf('@');
                if (pos > 0 && pos2 > 0 && pos < pos2)
                {
                    num = num.Substring(pos + 1, pos2 - pos - 1);
                }
                InCall(id, num);
                HttpServer.SendOkAnswer(e.context, op, "OK");
                break;
            case "OUT_CALL":
                str_id = e.Query["id"];
                int.TryParse(str_id, out id);
                string user = e.Query["user"];
                // An underscore takes priority: "123_x" becomes "123". Only without one is the
                // ':'...'@' extraction applied.
                int _pos = user.IndexOf('_');
                if (_pos != -1)
                {
                    user = user.Substring(0, _pos);
                }
                else
                {
                    pos = user.IndexOf(':');
                    pos2 = user.IndexOf('@');
                    if (pos > 0 && pos2 > 0 && pos < pos2)
                    {
                        user = user.Substring(pos + 1, pos2 - pos - 1);
                    }
                }
                OutCall(id, user);
                HttpServer.SendOkAnswer(e.context, op, "OK");
                break;
            case "TERM_CALL":
                str_id = e.Query["id"];
                int.TryParse(str_id, out id);
                TermCall(id);
                HttpServer.SendOkAnswer(e.context, op, "OK");
                break;
            // Missed-call and idle-to-busy reports are acknowledged without any state change.
            case "MISSED":
                HttpServer.SendOkAnswer(e.context, op, "OK");
                break;
            case "EST_CALL":
                str_id = e.Query["id"];
                int.TryParse(str_id, out id);
                CallEst(id);
                HttpServer.SendOkAnswer(e.context, op, "OK");
                break;
            case "MUTE":
                OnMute(true);
                HttpServer.SendOkAnswer(e.context, op, "OK");
                break;
            case "UNMUTE":
                OnMute(false);
                HttpServer.SendOkAnswer(e.context, op, "OK");
                break;
            default:
                HttpServer.SendErrorAnswer(e.context, op, "Неверный запрос", 400);
                break;
            }
        }

        /// <summary>
        /// Returns the MD5 digest of the UTF-8 bytes of input as 32 lowercase hex characters. The
        /// login code hashes "user:password:nonce" with it.
        /// </summary>
        public string GetHash(string input)
        {
            MD5 md5Hash = MD5.Create();
            byte[] data = md5Hash.ComputeHash(UTF8Encoding.UTF8.GetBytes(input));
            StringBuilder sBuilder = new StringBuilder(data.Length * 2);
            for (int i = 0; i < data.Length; i++)
                sBuilder.Append(data[i].ToString("x2"));
            return sBuilder.ToString();
        }

        /// <summary>
        /// NameValueCollection.Add appends, so adding a key twice joins both values under that key;
        /// Setup clears the collection first.
        /// </summary>
        private void AddConfigParam(string Param, string Value)
        {
            values.Add(Param, Value);
        }

        /// <summary>
        /// Logs into the phone's web page and reads the device's own number from the returned page.
        /// The steps are: fetch a nonce, post "user:hash" with ReturnPage /lines.htm, then scrape
        /// the response. The result goes to SelfNumber and failures go to CallError. Exceptions
        /// inside the task surface at the await and reset busy in the catch.
        /// </summary>
        private async void RequestNumber(string user, string password)
        {
            if (config == null)
            {
                CallError?.Invoke(this, "Invalid config file.");
                return;
            }

            if (busy)
            {
                CallError?.Invoke(this, "Waiting for the completion of the previous command.");
                return;
            }
            busy = true;

            try
            {
                // The login POST goes to the root path on the configured scheme and port. The
                // nonce request below is always plain http to the host's default port.
                UriBuilder uri = new UriBuilder(config.Scheme, config.Host, config.Port, "");
                await Task.Factory.StartNew(() =>
                {
                    DateTime current = DateTime.Now;
                    // Milliseconds since 1970-01-01, computed from local time and formatted with
                    // no decimals (1.5 s gives "1500"). It is sent as the now query value.
                    double milliseconds = (current - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds;
                    String millisecondsString = String.Format("{0:0}", milliseconds);

                    using (WebClient webClient = new WebClient())
                    {
                        Trace.WriteLine("Step1");
                        string auth_url = String.Format("http://{0}/key==nonce?now=", config.Host) + millisecondsString;
                        // Trailing CR/LF is trimmed because the nonce is hashed and also placed in
                        // the auth cookie.
                        string auth = webClient.DownloadString(auth_url).TrimEnd('\r', '\n');
                        Thread.Sleep(500);
                        Trace.WriteLine("Step2");

                        NameValueCollection values = new NameValueCollection();
                        string encodedPassword = GetHash(String.Format("{0}:{1}:{2}", user, password, auth));
                        values.Add("encoded", String.Format("{0}:{1}", user, encodedPassword));
                        values.Add("ReturnPage", "/lines.htm");

                        webClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                        webClient.Headers.Add("Content-Length", "72");
                        webClient.Headers.Add("Cookie", "CUR_LANG=en; keepOnLine=true; auth=" + auth);


                        byte[] response = webClient.UploadValues(uri.Uri, "POST", values);
                        Trace.WriteLine("Step3");
                        String str_response = Encoding.UTF8.GetString(response);
                        Thread.Sleep(500);
                        Trace.WriteLine("Step4");
                        string mynumber = string.Empty;
                        // Finds the SIP_PhoneNum_R marker, then the last "value" before it, and
                        // takes the text from 7 characters past that point up to the next double
                        // quote. For example, `value="1234" name="SIP_PhoneNum_R"` yields 1234.
                        // When the marker is missing or at index 0, an empty number is reported.
                        int pos = str_response.IndexOf("SIP_PhoneNum_R");
                        Trace.WriteLine("Step5");
                        if (pos > 0)
                        {
                            pos = str_response.LastIndexOf("value", pos);
                            Trace.WriteLine("Step6 ");
                            mynumber = str_response.Substring(pos + 7, str_response.IndexOf("\"", pos + 8) - (pos+7));
                            Trace.WriteLine("Step7 ");
                        }
                        SelfNumber?.Invoke(this, mynumber);
                        busy = false;
                    }
                    return "";
                });
            }
            catch (Exception ex)
            {
                busy = false;
                CallError?.Invoke(this, ex.Message);
            }
        }

        /// <summary>
        /// Performs the same nonce login as RequestNumber, with ReturnPage "/". It then posts the
        /// callback settings that Setup collected to actionURL.htm, with a 500 ms pause after each
        /// step. No event reports success; only failures raise CallError.
        /// </summary>
        private async void SendConfig(string user, string password)
        {
            if (config == null)
            {
                CallError?.Invoke(this, "Invalid config file.");
                return;
            }

            if (busy)
            {
                CallError?.Invoke(this, "Waiting for the completion of the previous command.");
                return;
            }
            busy = true;

            try
            {
                UriBuilder uri = new UriBuilder(config.Scheme, config.Host, config.Port, "");
                await Task.Factory.StartNew(() =>
                {
                    DateTime current = DateTime.Now;
                    double milliseconds = (current - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds;
                    String millisecondsString = String.Format("{0:0}", milliseconds);

                    using (WebClient webClient = new WebClient())
                    {
                        string auth_url = String.Format("http://{0}/key==nonce?now=", config.Host) + millisecondsString;
                        string auth = webClient.DownloadString(auth_url).TrimEnd('\r', '\n');
                        Thread.Sleep(500);

                        NameValueCollection values = new NameValueCollection();
                        string encodedPassword = GetHash(String.Format("{0}:{1}:{2}",user, password, auth));
                        values.Add("encoded", String.Format("{0}:{1}",user, encodedPassword));
                        values.Add("ReturnPage", "/");

                        webClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                        webClient.Headers.Add("Cookie", "CUR_LANG=en; keepOnLine=true; auth="+auth);

                        webClient.UploadValues(uri.Uri, "POST", values);
                        Thread.Sleep(500);

                        uri = new UriBuilder(config.Scheme, config.Host, config.Port, "actionURL.htm");
                        // this.values is the instance collection that Setup fills, not the local
                        // login fields above.
                        webClient.UploadValues(uri.Uri, "POST", this.values);
                        Thread.Sleep(500);

                        busy = false;
                    }
                    return "";
                });
            }
            catch (Exception ex)
            {
                busy = false;
                CallError?.Invoke(this, ex.Message);
            }
        }


        private async void SendCallCommand(string Command)
        {
            if (config == null)
            {
                CallError?.Invoke(this, "Invalid config file.");
                return;
            }

            if (busy)
            {
                CallError?.Invoke(this, "Waiting for the completion of the previous command.");
                return;
            }
            busy = true;

            try
            {
                UriBuilder uri = new UriBuilder(config.Scheme, config.Host, config.Port, config.Path);
                uri.Query = Command;
                // The URI is logged before UserName and Password are set, so the log line carries
                // no credentials.
                LogMessage?.Invoke(this, "Send: " + uri);
                uri.UserName = config.User;
                uri.Password = config.Password;

                WebClient webClient = new WebClient();
                webClient.Credentials = new NetworkCredential(config.User, config.Password);
                await Task.Factory.StartNew(() =>
                {
                    string str = webClient.DownloadString(uri.Uri);
                    Thread.Sleep(100);
                    busy = false;
                    return str;
                });
            }
            catch(Exception ex)
            {
                busy = false;
                CallError?.Invoke(this, ex.Message);
            }
        }

        /// <summary>
        /// With no ip given, it uses the first IPv4 address of this host, falling back to
        /// "localhost". It then builds callback URLs aimed at this process's listener on port 3039,
        /// carrying the login the listener checks. Their $call_id and $remote placeholders match
        /// the id and user values that HttpSrv_ServerEvent reads. It returns true once the upload
        /// has started, not once the phone has accepted it.
        /// </summary>
        public bool Setup(String ip)
        {
            if (config == null)
                return false;

            if (String.IsNullOrEmpty(ip))
            {
                try
                {
                    String Host = System.Net.Dns.GetHostName();
                    System.Net.IPAddress[] ips = System.Net.Dns.GetHostAddresses(Host);
                    ip = "localhost";
                    foreach (var ipa in ips)
                    {
                        byte[] addr = ipa.GetAddressBytes();
                        if (addr.Length == 4) // Только IPV4
                        {
                            ip = ipa.ToString();
                            break;
                        }
                    }
                }
                catch(Exception)
                {
                }
            }

            // Clearing first keeps repeated Setup calls from appending a second value to each key.
            values.Clear();
            AddConfigParam("AURL_IncomingCall_RW", String.Format("http://30:38@{0}:3039/?OP=IN_CALL&id=$call_id&user=$remote",ip));
            AddConfigParam("AURL_OutgoingCall_RW", String.Format("http://30:38@{0}:3039/?OP=OUT_CALL&id=$call_id&user=$remote",ip));
            AddConfigParam("AURL_CallEstablished_RW", String.Format("http://30:38@{0}:3039/?OP=EST_CALL&id=$call_id&user=$remote",ip));
            AddConfigParam("AURL_CallTerminated_RW", String.Format("http://30:38@{0}:3039/?OP=TERM_CALL&id=$call_id&user=$remote", ip));
            AddConfigParam("AURL_Mute_RW", String.Format("http://30:38@{0}:3039/?OP=MUTE&id=$call_id", ip));
            AddConfigParam("AURL_Unmute_RW", String.Format("http://30:38@{0}:3039/?OP=UNMUTE&id=$call_id", ip));
            AddConfigParam("AURL_MissedCall_RW", String.Format("http://30:38@{0}:3039/?OP=MISSED&id=$call_id&user=$remote", ip));
            AddConfigParam("AURL_IdleToBusy_RW", String.Format("http://30:38@{0}:3039/?OP=IDLETOBUSY&id=$call_id", ip));
            AddConfigParam("AURL_BusyToIdle_RW", String.Format("http://30:38@{0}:3039/?OP=BUSYTOIDLE&id=$call_id&BBBC", ip));
            AddConfigParam("DefaultSubmit", "Apply");
            SendConfig(config.User, config.Password);
            return true;
        }

        /// <summary>
        /// Returns true once the request has started; the number arrives later through SelfNumber,
        /// or a failure through CallError.
        /// </summary>
        public bool GetPhoneNumber()
        {
            if (config == null)
                return false;

            RequestNumber(config.User, config.Password);
            return true;
        }

        /// <summary>
        /// When the file cannot be read, config is left as the empty Configuration created here
        /// (null strings, port 0), not the previous settings or null.
        /// </summary>
        public bool SetConfig(string filename)
        {
            Configuration _config = new Configuration();
            config = new Configuration();
            _config = config.Deserialize(filename);

            if (_config == null)
            {
                CallError?.Invoke(this, "Invalid config file.");
                return false;
            }

            config = _config;
            return true;
        }

        /// <summary>
        /// Refuses to dial while a call is tracked. The check is made under the lock, but the
        /// command is sent after the lock is released. Dialing 123 sends "key=SPEAKER;123;ENTER".
        /// </summary>
        public bool Dial(string number)
        {
            lock (locker)
            {
                if (this.CurrentCall.id != -1)
                    return false;
            }
            SendCallCommand("key=SPEAKER;" + number + ";ENTER");
            return true;
        }

        public bool Hangup()
        {
            lock (locker)
            {
                if (this.CurrentCall.id == -1)
                    return false;
            }
            SendCallCommand("key=RELEASE");
            return true;
        }

        /// <summary>
        /// Also allowed for an outgoing call that is still ringing, because only id and Established
        /// are checked.
        /// </summary>
        public bool Accept()
        {
            if ((this.CurrentCall.id == -1) || (this.CurrentCall.Established))
                return false;
            SendCallCommand("key=OK");
            return true;
        }

        public bool IsCalling()
        {
            return CurrentCall.Calling;
        }

        public bool IsIncomingCall()
        {
            return CurrentCall.IcomingCall;
        }

        public bool IsCallEstablished()
        {
            return this.CurrentCall.Established;
        }

        public String GetCurrentCallNumber()
        {
            return this.CurrentCall.Number;
        }

        /// <summary>
        /// Like the other key methods, returns true as soon as the command has started; failures or
        /// a busy rejection arrive through CallError.
        /// </summary>
        public bool Mute()
        {
            SendCallCommand("key=MUTE");
            return true;
        }

        public bool Unmute()
        {
            SendCallCommand("key=MUTE");
            return true;
        }

        public bool VolUp()
        {
            SendCallCommand("key=VOLUME_UP");
            return true;
        }

        public bool VolDown()
        {
            SendCallCommand("key=VOLUME_DOWN");
            return true;
        }

        /// <summary>
        /// Returns the stored array itself, so changes made by a caller change the phonebook held
        /// here.
        /// </summary>
        public PhonebookItem[] GetPhonebook()
        {
            return PB.PhonebookItems;
        }
    }

}

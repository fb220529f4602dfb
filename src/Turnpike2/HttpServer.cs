/*
 * Runs a small HTTP listener on port 3039, bound to every local IPv4 address and to 127.0.0.1.
 * Each request must pass Basic authentication against a fixed login and, optionally, come from one
 * given remote address. Accepted requests reach ServerEvent subscribers on the listener thread,
 * with the context and query string. Subscribers answer with SendOkAnswer or SendErrorAnswer,
 * which write a small XML document and close the response. StartListen queues the loop on the
 * thread pool, and StopListen sets a flag and aborts the listener.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Xml;
using System.Reflection;
using System.Linq;
using System.Collections.Specialized;
using System.IO;

namespace Turnpike2
{
    /// <summary>
    /// The handler must answer context itself; Query is the request's parsed query string.
    /// </summary>
    public class HttpServerEventArgs : EventArgs
    {
        public NameValueCollection Query;
        public HttpListenerContext context;
    }

    public class HttpServerErrorEventArgs : EventArgs
    {
        public string Error;
    }

    public class HttpServer
    {
        public delegate void ServerEventHandler(object sender, HttpServerEventArgs e);
        public delegate void ServerErrorEventHandler(object sender, HttpServerErrorEventArgs e);
        public event ServerEventHandler ServerEvent;
        public event ServerErrorEventHandler ServerErrorEvent;
        string EndPoint = string.Empty;

        /// <summary>
        /// Fixed Basic credentials that every request must match.
        /// </summary>
        string Login, Password;
        volatile bool exitContext;
        HttpListener Listener;
        /// <summary>
        /// Static, so shared by all instances and overwritten by each constructor. ver fills the
        /// version attribute of every XML answer.
        /// </summary>
        static string ver;
        static Assembly MyAssembly;
        static AssemblyFileVersionAttribute FileAssembly;

        public HttpServer()
        {
            exitContext = false;
            Login = "30";
            Password = "38";
            ver = "1.0.0";
            MyAssembly = Assembly.GetExecutingAssembly();
            // Single() throws when the assembly has no AssemblyFileVersionAttribute, so
            // construction fails in that case.
            FileAssembly = (AssemblyFileVersionAttribute)Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false).Single();
        }

        /// <summary>
        /// Returns at once; the accept loop runs on a pool thread. An empty ep accepts any remote
        /// address.
        /// </summary>
        public void StartListen(string ep = "")
        {
            EndPoint = ep;
            ThreadPool.QueueUserWorkItem(new WaitCallback(Listen), null);
        }
        void Listen(Object o)
        {
            // Where HttpListener is unsupported, the thread ends silently and no events are ever
            // raised.
            if (!HttpListener.IsSupported)
                return;
            Listener = new HttpListener();
            // With the Basic scheme, Context.User carries the decoded name and password checked
            // below.
            Listener.AuthenticationSchemes = AuthenticationSchemes.Basic;

            // Получение локального IP адреса
            String Host = System.Net.Dns.GetHostName();
            System.Net.IPHostEntry ipE = System.Net.Dns.GetHostEntry(Host);
            System.Net.IPAddress[] IpA = ipE.AddressList;
            for (int i = 0; i < IpA.Length; i++)
            {
                byte[] addr = IpA[i].GetAddressBytes();
                if (addr.Length == 4) // Только IPV4
                {
                    String ipStr = IpA[i].ToString();
                    Listener.Prefixes.Add(@"http://" + ipStr + @":3039/");
                }
            }

            Listener.Prefixes.Add(@"http://127.0.0.1:3039/");
            try
            {
                // A start failure is only traced. The next GetContext call then throws, the
                // generic catch reports it through ServerErrorEvent, and the loop breaks because
                // the listener is not listening.
                Listener.Start();
            }
            catch (HttpListenerException ex)
            {
                Trace.WriteLine(ex.Message);
            }
            catch (ArgumentException ex)
            {
                Trace.WriteLine(ex.Message);
            }

            while (!exitContext)
            {
                try
                {
                    Trace.WriteLine("Слушаем..");
                    HttpListenerContext Context = Listener.GetContext();
                    string ipAddr = Context.Request.RemoteEndPoint.Address.ToString();

                    if (!String.IsNullOrEmpty(EndPoint))
                    {
                        if (ipAddr != EndPoint)
                        {
                            Context.Response.StatusCode = 403;
                            Context.Response.Close();
                            continue;
                        }
                    }

                    HttpListenerBasicIdentity Identity = Context.User != null
                        ? Context.User.Identity as HttpListenerBasicIdentity
                        : null;
                    // A missing identity or any mismatch against Login and Password gets 401, and
                    // the request never reaches ServerEvent.
                    if (Identity == null || !Identity.IsAuthenticated
                        || Identity.Name != Login || Identity.Password != Password)
                    {
                        Trace.WriteLine("Аутентификация не пройдена");
                        Context.Response.StatusCode = 401;
                        Context.Response.Close();
                        continue;
                    }

                    Trace.WriteLine("Строка полученного запроса: {" + Context.Request.RawUrl + "}");
                    HttpServerEventArgs args = new HttpServerEventArgs();
                    args.context = Context;
                    args.Query = Context.Request.QueryString;
                    // The handler runs synchronously here, so the next GetContext waits for it and
                    // requests are handled one at a time.
                    if (ServerEvent != null)
                        ServerEvent(this, args);
                }
                catch (HttpListenerException ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                catch (WebException err)
                {
                    Trace.WriteLine(err.Message);
                    HttpServerErrorEventArgs args = new HttpServerErrorEventArgs();
                    args.Error = err.Message;
                    if (ServerErrorEvent != null)
                        ServerErrorEvent(this, args);
                    return;
                }
                catch (Exception err)
                {
                    Trace.WriteLine(err.Message);
                    HttpServerErrorEventArgs args = new HttpServerErrorEventArgs();
                    args.Error = err.Message;
                    if (ServerErrorEvent != null)
                        ServerErrorEvent(this, args);
                    // Other errors keep the loop running only while the listener is still
                    // listening.
                    if (!Listener.IsListening)
                        break;
                }


            }
            Listener.Close();
        }

        /// <summary>
        /// Writes a ServiceExceptionReport document whose ServiceException element carries code,
        /// operation and the error text. errorcode appears only in the XML; the HTTP status code is
        /// not set here.
        /// </summary>
        public static void SendErrorAnswer(HttpListenerContext Context, string Operation, string error, int errorcode = 0)
        {
            HttpListenerResponse Response = Context.Response;
            Stream OutputStream = Response.OutputStream;

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineOnAttributes = false;
            settings.Encoding = System.Text.Encoding.UTF8;
            XmlWriter writer = XmlWriter.Create(OutputStream, settings);

            writer.WriteStartDocument();
            writer.WriteDocType("ServiceExceptionReport", null, null, null);
            writer.WriteStartElement("ServiceExceptionReport");
            writer.WriteAttributeString("version", ver);
            writer.WriteStartElement("ServiceException");
            writer.WriteAttributeString("code", errorcode.ToString());
            writer.WriteAttributeString("operation", Operation);
            writer.WriteString(error);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();
            OutputStream.Close();
            Response.Close();
        }

        /// <summary>
        /// The root element is named after command, so "EST_CALL" produces &lt;EST_CALL
        /// version=...&gt;&lt;Status code="0"&gt;OK&lt;/Status&gt;&lt;/EST_CALL&gt;. A command that
        /// is not a valid XML name throws inside the try and is swallowed; the response is still
        /// flushed and closed.
        /// </summary>
        public static void SendOkAnswer(HttpListenerContext Context, string command, string status = "OK", int code = 0)
        {
            HttpListenerResponse Response = Context.Response;
            Stream OutputStream = Response.OutputStream;

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineOnAttributes = false;
            settings.Encoding = System.Text.Encoding.UTF8;
            XmlWriter writer = XmlWriter.Create(OutputStream, settings);
            try
            {
                writer.WriteStartDocument();
                writer.WriteDocType(command, null, null, null);
                writer.WriteStartElement(command);
                writer.WriteAttributeString("version", ver);
                writer.WriteStartElement("Status");
                writer.WriteAttributeString("code", code.ToString());
                writer.WriteString(status);
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            catch (Exception)
            {
            }

            writer.Flush();
            writer.Close();
            OutputStream.Close();
            Response.Close();
        }

        /// <summary>
        /// Sets the flag first, then aborts the listener so that a GetContext blocked in the loop
        /// returns and the loop can see the flag.
        /// </summary>
        public void StopListen()
        {
            exitContext = true;
            if (Listener != null)
            {
                Listener.Abort();
            }
        }
    }
}

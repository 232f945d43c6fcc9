/*
 * Plays the server side of an SMTP dialogue on a loopback port chosen by the system. It answers
 * every command with 250 and stores each DATA body together with the RCPT TO addresses gathered
 * since the previous message. The constructor starts listening and a background task serves one
 * client at a time. Tests read Port to configure Mailer, then read Wiadomosci after sending;
 * Dispose stops the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace enova365.Mailer.Tests
{
    /// <summary>
    /// An SMTP server on 127.0.0.1 for the tests: takes every message and keeps its recipients and
    /// its text as received.
    /// </summary>
    sealed class SerwerSmtp : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, so several servers in one test do not clash.
        /// </summary>
        readonly TcpListener nasluch = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// The server task adds entries under a lock on the list itself.
        /// </summary>
        public readonly List<(List<string> Adresaci, string Tresc)> Wiadomosci = new List<(List<string>, string)>();
        public int Port => ((IPEndPoint)nasluch.LocalEndpoint).Port;

        public SerwerSmtp()
        {
            nasluch.Start();
            // The serving loop runs unawaited on the thread pool, so the constructor returns as
            // soon as the listener is open.
            Task.Run(Obsluguj);
        }

        async Task Obsluguj()
        {
            // Clients are handled one after another; a second connection waits until the first
            // sends QUIT or closes.
            while (true)
            {
                using TcpClient klient = await nasluch.AcceptTcpClientAsync();
                using NetworkStream strumien = klient.GetStream();
                var czytnik = new StreamReader(strumien);
                // AutoFlush sends each reply at once, and NewLine uses CRLF because SMTP lines end
                // that way.
                var pisarz = new StreamWriter(strumien) { AutoFlush = true, NewLine = "\r\n" };
                pisarz.WriteLine("220 test");
                var adresaci = new List<string>();
                for (string linia; (linia = czytnik.ReadLine()) != null && linia != "QUIT";)
                {
                    if (linia.StartsWith("RCPT TO:"))
                        adresaci.Add(linia.Substring(8).Trim('<', '>'));
                    if (linia == "DATA")
                    {
                        pisarz.WriteLine("354 dalej");
                        var tresc = new StringBuilder();
                        // The body is read up to a line holding only "."; that line is not stored,
                        // and the other lines are kept as received.
                        for (string l; (l = czytnik.ReadLine()) != ".";)
                            tresc.AppendLine(l);
                        lock (Wiadomosci)
                            Wiadomosci.Add((adresaci, tresc.ToString()));
                        // A new list is started so the stored message keeps its own recipients and
                        // the next message starts empty.
                        adresaci = new List<string>();
                    }
                    // After DATA, this 250 answers the end-of-data line, telling the client the
                    // message was accepted.
                    pisarz.WriteLine("250 OK");
                }
                pisarz.WriteLine("221 koniec");
            }
        }

        public void Dispose() => nasluch.Stop();
    }
}

using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace enova365.Mailer.Tests
{
    public class LicencjaTests
    {
        /// <summary>
        /// The address of a port on 127.0.0.1 that nothing listens on.
        /// </summary>
        internal static string CichyAdres()
        {
            var nasluch = new TcpListener(IPAddress.Loopback, 0);
            nasluch.Start();
            int port = ((IPEndPoint)nasluch.LocalEndpoint).Port;
            nasluch.Stop();
            return "http://127.0.0.1:" + port;
        }

        [Fact]
        public void SendDocumentBezSerweraLicencjiLubBezOdpowiedzi()
        {
            foreach (string serwer in new[] { "", CichyAdres() })
            {
                var baza = new Baza(("SerwerLicencji", serwer));
                var dok = baza.Dokument("FV/1/2026", baza.Kontrahent("K1", ("k1@firma.pl", null)));
                var mailer = baza.NowyMailer(new[] { dok });

                var ex = Assert.Throws<Exception>(() => mailer.SendDocument(mailer.Context));

                Assert.Contains("nie posiada ważnej licencji", ex.Message);
                Assert.False(dok.Features.GetBool("Czy wysłano wiadomość e-mail"));
            }
        }
    }
}

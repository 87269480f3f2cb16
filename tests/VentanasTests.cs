/*
 * Checks what the program writes to standard error as gathered in host.Error. The tests cover
 * certificate display, the Outlook certificate checks, the extraction lock that needs a selected
 * token, and messages and progress bar that write only while enabled. Output is read through
 * Salida, which shows a marker certificate and waits for its line, then returns every other line
 * gathered so far.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace DigitalSignatureWrapper.Tests
{
    public class VentanasTests
    {
        /// <summary>
        /// Subject of the marker certificate; lines containing it are counted, then dropped from
        /// Salida's result.
        /// </summary>
        private static readonly string Valla = "CN=Valla";

        /// <summary>
        /// What the program wrote to standard error so far: MostrarCertificado writes a last line
        /// that is waited for, so every line before it has arrived.
        /// </summary>
        private static string[] Salida(Host host)
        {
            using RSA clave = RSA.Create(2048);
            X509Certificate2 x = CertificadosTests.Certificado(clave, Valla, X509KeyUsageFlags.DigitalSignature, 1);
            // The text is read under a lock on host.Error and split on newlines with empty entries
            // dropped, so a trailing newline adds no line.
            Func<string[]> lineas = () => { lock (host.Error) return host.Error.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries); };
            // Marker lines from earlier calls are already present, so the wait is for this count
            // to grow, not for any marker line; it gives up after 10000 ms.
            int vallas = lineas().Count(l => l.Contains(Valla));
            Assert.True(host.R("MostrarCertificado", new { certificado = CertificadosTests.Base64(x) }));
            SpinWait.SpinUntil(() => lineas().Count(l => l.Contains(Valla)) > vallas, 10000);
            // The result is cumulative: lines from earlier calls stay, and only marker lines are
            // removed.
            return lineas().Where(l => !l.Contains(Valla)).ToArray();
        }

        [Fact]
        public void MuestraElCertificadoEnLaSalidaDeErrores()
        {
            using Host host = new Host();
            using RSA clave = RSA.Create(2048);
            X509Certificate2 x = CertificadosTests.Certificado(clave, "CN=Ana Muestra", X509KeyUsageFlags.DigitalSignature, 0x2A);
            Assert.True(host.R("MostrarCertificado", new { certificado = CertificadosTests.Base64(x) }));
            string mostrado = string.Join("\n", Salida(host));
            Assert.Contains("CN=Ana Muestra", mostrado);
            // The serial 0x2A passed when building the certificate appears as hex text, and the
            // expiry appears in UTC in yyyy-MM-ddTHH:mm:ssZ form.
            Assert.Contains("2A", mostrado);
            Assert.Contains(x.NotAfter.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"), mostrado);
            // Text that is not a certificate makes the call fail.
            Assert.False(host.R("MostrarCertificado", new { certificado = "no es un certificado" }));
        }

        [Fact]
        public void OutlookAceptaSoloCertificadosConSuClaveEnElToken()
        {
            using Host host = new Host().ConToken();
            using RSA clave = RSA.Create(2048);
            X509Certificate2 conClave = CertificadosTests.Certificado(clave, "CN=Con clave", X509KeyUsageFlags.DigitalSignature, 1);
            X509Certificate2 sinClave = CertificadosTests.Certificado(clave, "CN=Sin clave", X509KeyUsageFlags.DigitalSignature, 2);
            // Both certificates share one key pair, but only conClave is stored with it, under
            // label k and id 01; sinClave is stored alone.
            Assert.True(host.R("AlmacenarCertClaveRSA", CertificadosTests.CertClave(conClave, clave, "k", "01")));
            Assert.True(host.R("AlmacenarCert", new { certificado = CertificadosTests.Base64(sinClave) }));

            Assert.True(host.R("CertFirmaOutlook", new { certificado = CertificadosTests.Base64(conClave) }));
            Assert.True(host.R("CertCifradoOutlook", new { cualquiera = CertificadosTests.Base64(conClave) }));
            using RSA otra = RSA.Create(2048);
            string ajeno = CertificadosTests.Base64(CertificadosTests.Certificado(otra, "CN=Ajeno", X509KeyUsageFlags.DigitalSignature, 3));
            // A certificate whose key pair is not on the token is refused for both signing and
            // encryption.
            Assert.False(host.R("CertFirmaOutlook", new { certificado = ajeno }));
            Assert.False(host.R("CertCifradoOutlook", new { certificado = ajeno }));
        }

        [Fact]
        public void BloqueaLaExtraccionSoloConTokenSeleccionado()
        {
            using Host host = new Host();
            host.NuevoToken("Prueba");
            Assert.True(host.R("CargarLibreria", new { nombredll = Host.Modulo }));
            // With the library loaded but no token selected, the lock fails with
            // CKR_TOKEN_NOT_PRESENT; it succeeds once Prueba is selected.
            Assert.False(host.R("BloquearExtraerSmartCard", new { activarBloqueo = true }));
            Assert.Equal("CKR_TOKEN_NOT_PRESENT", host.Ckr());
            Assert.True(host.R("SeleccionarToken", new { etiqueta = "Prueba" }));
            Assert.True(host.R("BloquearExtraerSmartCard", new { bloqueo = true }));
        }

        [Fact]
        public void MensajesYBarraEscribenEnLaSalidaDeErroresMientrasEstanActivos()
        {
            using Host host = new Host().ConToken();
            // Arguments for a 1024-bit RSA pair labelled k, with null output values and not
            // exportable, reused in each round.
            object par = new { nbits = 1024, etiqueta = "k", pkcs1 = new { valor = (string)null }, pkcs1firmado = new { valor = (string)null }, exportable = false };
            Assert.False(host.R("Login", new { pin = "0000" }));
            Assert.True(host.R("Login", new { pin = "1234" }));
            Assert.True(host.R("GenerarParClavesRSA", par));
            // With messages off, a wrong PIN, a good login and key generation write nothing.
            Assert.Empty(Salida(host));

            host.Op("HabilitarMensajes");
            Assert.NotNull(host.Op("ActivarBarra"));
            Assert.False(host.R("Login", new { pin = "0000" }));
            Assert.True(host.R("Login", new { pin = "1234" }));
            Assert.True(host.R("GenerarParClavesRSA", par));
            string[] lineas = Salida(host);
            // Once enabled, the same steps give three lines: the failed login's error, then two
            // lines naming the key generation; the good login writes none.
            Assert.Equal(3, lineas.Length);
            Assert.Contains("CKR_PIN_INCORRECT", lineas[0]);
            Assert.Contains("GenerarParClavesRSA", lineas[1]);
            Assert.Contains("GenerarParClavesRSA", lineas[2]);

            host.Op("DeshabilitarMensajes");
            host.Op("DesactivarBarra");
            Assert.False(host.R("Login", new { pin = "0000" }));
            Assert.True(host.R("Login", new { pin = "1234" }));
            Assert.True(host.R("GenerarParClavesRSA", par));
            // Salida returns the whole output so far, so a count still at 3 means the disabled
            // round added nothing.
            Assert.Equal(3, Salida(host).Length);
        }
    }
}

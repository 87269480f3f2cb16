/*
 * Tests the module lifecycle through the program: loading SoftHSM2 by path, reading library and
 * product versions, unloading, failing on a path that does not exist, and loading from a
 * semicolon-separated list until one module shows the token with a given serial number. After each
 * failure, NumeroError and DescripcionError (through Host.Ckr) are checked.
 */
using Xunit;

namespace DigitalSignatureWrapper.Tests
{
    public class LibreriaTests
    {
        [Fact]
        public void CargaInformaYDescargaElModulo()
        {
            using Host host = new Host();
            Assert.True(host.R("CargarLibreria", new { nombredll = Host.Modulo }));
            Assert.Matches(@"^2\.\d+$", (string)host.Op("VersionLibreria")["result"]);
            Assert.Matches(@"^\d+(\.\d+)+$", (string)host.Op("VersionProducto")["result"]);
            // DescargarLibreria returns the path of the module it unloaded, and an empty string
            // when none is loaded.
            Assert.Equal(Host.Modulo, (string)host.Op("DescargarLibreria")["result"]);

            // Nothing loaded now: the ops that need the module fail and say why.
            Assert.Equal("", (string)host.Op("VersionLibreria")["result"]);
            // With nothing loaded, the error number is 0x190, and its name is
            // CKR_CRYPTOKI_NOT_INITIALIZED.
            Assert.Equal(0x190, (int)host.Op("NumeroError")["result"]);
            Assert.Equal("CKR_CRYPTOKI_NOT_INITIALIZED", host.Ckr());
            Assert.Equal("", (string)host.Op("DescargarLibreria")["result"]);
        }

        [Fact]
        public void UnModuloQueNoExisteDaFalsoYSeExplica()
        {
            using Host host = new Host();
            Assert.False(host.R("CargarLibreria", new { nombredll = "/no/existe.so" }));
            Assert.NotEqual(0, (int)host.Op("NumeroError")["result"]);
            Assert.StartsWith("CKR_", host.Ckr());
        }

        [Fact]
        public void CargaLaPrimeraLibreriaConElTokenPedido()
        {
            using Host host = new Host();
            host.NuevoToken("Prueba");
            Assert.True(host.R("CargarLibreria", new { nombredll = Host.Modulo }));
            string serie = (string)host.Op("Tokens")["result"][0]["numeroserie"];
            host.Op("DescargarLibreria");

            // The missing path comes first, so a failing entry is skipped and the next one is
            // tried.
            string librerias = "/no/existe.so;" + Host.Modulo;
            Assert.True(host.R("CargarLibreriasSeleccionarToken", new { librerias, numeroserie = serie }));
            Assert.Equal(serie, (string)host.Op("TokenSeleccionado")["result"]["numeroserie"]);

            // No module has a token with serial "0000", so the op fails with CKR_TOKEN_NOT_PRESENT
            // and leaves no module loaded.
            Assert.False(host.R("CargarLibreriasSeleccionarToken", new { librerias, numeroserie = "0000" }));
            Assert.Equal("CKR_TOKEN_NOT_PRESENT", host.Ckr());
            Assert.Equal("", (string)host.Op("DescargarLibreria")["result"]);
        }
    }
}

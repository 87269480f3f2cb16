/*
 * Tests token initialization and the PIN and PUK ops, where the PUK is the token's security
 * officer PIN. Values are given in three ways: all in params (CambiarPIN, CambiarPUK,
 * DesbloquearPIN), all from ventana.txt (the Usuario ops, one value per line) and split between
 * params and the file (the Mixto ops). Each step depends on the PIN and PUK left by the one before
 * it.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace DigitalSignatureWrapper.Tests
{
    public class PinTests
    {
        [Fact]
        public void InicializaElTokenYConservaLaEtiquetaSinEtiqueta()
        {
            using Host host = new Host();
            Assert.True(host.R("CargarLibreria", new { nombredll = Host.Modulo }));
            // No token was created beforehand, yet selection without etiqueta succeeds, and
            // InicializarToken then acts on that selection.
            Assert.True(host.R("SeleccionarToken", new { }));
            Assert.True(host.R("InicializarToken", new { puk = "12345678", nuevoPin = "1234", etiqueta = "Nueva" }));
            JObject token = (JObject)((JArray)host.Op("Tokens")["result"]).First(t => (string)t["etiqueta"] == "Nueva");
            Assert.NotEqual(0u, (uint)token["flags"] & 0x400u);
            Assert.Equal("Nueva", (string)host.Op("EtiquetaTokenSeleccionado")["result"]);
            Assert.True(host.R("Login", new { pin = "1234" }));

            // No "etiqueta": the token keeps its label; the new PUK replaces the old one.
            Assert.True(host.R("InicializarToken", new { puk = "12345678", nuevoPuk = "87654321", nuevoPin = "5678" }));
            Assert.Equal("Nueva", (string)host.Op("EtiquetaTokenSeleccionado")["result"]);
            Assert.False(host.R("Login", new { pin = "1234" }));
            Assert.True(host.R("Login", new { pin = "5678" }));
            // The old PUK is now rejected with the same CKR_PIN_INCORRECT that a wrong user PIN
            // gives.
            Assert.False(host.R("InicializarToken", new { puk = "12345678", nuevoPin = "1234" }));
            Assert.Equal("CKR_PIN_INCORRECT", host.Ckr());
            Assert.True(host.R("InicializarToken", new { puk = "87654321", nuevoPin = "1234" }));
        }

        [Fact]
        public void CambiaPinYPukYDesbloquea()
        {
            using Host host = new Host().ConToken(login: false);
            Assert.False(host.R("Login", new { pin = "0000" }));
            // A wrong PIN gives error number 160, which DescripcionError names CKR_PIN_INCORRECT.
            Assert.Equal(160, (int)host.Op("NumeroError")["result"]);
            Assert.Equal("CKR_PIN_INCORRECT", host.Ckr());

            Assert.False(host.R("CambiarPIN", new { antiguopin = "0000", nuevopin = "2222" }));
            Assert.True(host.R("CambiarPIN", new { antiguopin = "1234", nuevopin = "2222" }));
            Assert.False(host.R("Login", new { pin = "1234" }));
            Assert.True(host.R("Login", new { pin = "2222" }));

            Assert.False(host.R("CambiarPUK", new { antiguopuk = "00000000", nuevopuk = "87654321" }));
            Assert.Equal("CKR_PIN_INCORRECT", host.Ckr());
            Assert.True(host.R("CambiarPUK", new { antiguopuk = "12345678", nuevopuk = "87654321" }));
            // DesbloquearPIN needs the current PUK and sets a new user PIN, which replaces 2222.
            Assert.False(host.R("DesbloquearPIN", new { puk = "12345678", nuevopin = "3333" }));
            Assert.True(host.R("DesbloquearPIN", new { puk = "87654321", nuevopin = "3333" }));
            Assert.False(host.R("Login", new { pin = "2222" }));
            Assert.True(host.R("Login", new { pin = "3333" }));
        }

        [Fact]
        public void LasVentanasLeenLoQueTecleaElUsuario()
        {
            using Host host = new Host().ConToken(login: false);
            string ventana = Path.Combine(host.Carpeta, "ventana.txt");

            // No file: the user cancelled.
            Assert.False(host.R("UsuarioCambiarPIN"));
            Assert.Equal("CKR_FUNCTION_CANCELED", host.Ckr());

            // UsuarioCambiarPIN reads the old PIN, then the new one; a file with one line fails.
            File.WriteAllLines(ventana, new[] { "1234" });
            Assert.False(host.R("UsuarioCambiarPIN"));
            File.WriteAllLines(ventana, new[] { "1234", "2222" });
            Assert.True(host.R("UsuarioCambiarPIN"));
            Assert.True(host.R("Login", new { pin = "2222" }));

            // Two lines each time: old PUK then new PUK, and then PUK then new PIN for the unlock.
            File.WriteAllLines(ventana, new[] { "12345678", "87654321" });
            Assert.True(host.R("UsuarioCambiarPUK"));
            File.WriteAllLines(ventana, new[] { "87654321", "3333" });
            Assert.True(host.R("UsuarioDesbloquearPIN"));
            Assert.True(host.R("Login", new { pin = "3333" }));

            // The file holds only the current PUK, while the new PIN 4444 comes from params;
            // MixtoCambiarPUK reuses the same file line as the old PUK and takes 11112222 from
            // params.
            File.WriteAllLines(ventana, new[] { "87654321" });
            Assert.True(host.R("MixtoCambiarPIN", new { pin = "4444" }));
            Assert.True(host.R("Login", new { pin = "4444" }));
            Assert.True(host.R("MixtoCambiarPUK", new { puk = "11112222" }));
            File.WriteAllLines(ventana, new[] { "5555" });
            // The new PIN 5555 comes from the file, and the PUK from params must be the current
            // 11112222, so the old PUK fails.
            Assert.False(host.R("MixtoDesbloquearPIN", new { puk = "87654321" }));
            Assert.True(host.R("MixtoDesbloquearPIN", new { puk = "11112222" }));
            Assert.True(host.R("Login", new { pin = "5555" }));
        }
    }
}

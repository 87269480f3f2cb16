using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DigitalSignatureWrapper.Tests
{
    public class MensajesTests
    {
        [Fact]
        public void CadaPeticionTieneSuRespuestaHastaQueSeCierraLaEntrada()
        {
            using Host host = new Host();
            JObject desconocida = host.Op("NoExiste", new { });
            Assert.Contains("NoExiste", (string)desconocida["err"]);

            // A frame of length 0 gets no reply; the next frame is still answered with its id.
            host.Escribir(new byte[0]);
            host.Escribir(Encoding.UTF8.GetBytes("{\"op\":\"VersionProducto\",\"id\":\"b\"}"));
            JObject respuesta = host.Leer();
            Assert.Equal("b", (string)respuesta["id"]);
            Assert.False(string.IsNullOrEmpty((string)respuesta["result"]));

            // Ops with no result still get a reply that carries the id.
            Assert.Single(host.Op("HabilitarMensajes").Properties());
            host.Op("DeshabilitarMensajes");

            host.Proceso.StandardInput.Close();
            Assert.True(host.Proceso.WaitForExit(10000));
            Assert.Equal(0, host.Proceso.ExitCode);
        }
    }
}

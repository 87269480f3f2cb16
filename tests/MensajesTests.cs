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

            // A frame that the pipe hands over in pieces, header included, and a body over 10240
            // bytes are each answered in turn.
            byte[] trozos = Encoding.UTF8.GetBytes("{\"op\":\"VersionProducto\",\"id\":\"c\"}");
            trozos = BitConverter.GetBytes(trozos.Length).Concat(trozos).ToArray();
            foreach (Range trozo in new[] { ..2, 2..14, 14.. })
            {
                host.Proceso.StandardInput.BaseStream.Write(trozos[trozo]);
                host.Proceso.StandardInput.BaseStream.Flush();
                Thread.Sleep(300);
            }
            host.Escribir(Encoding.UTF8.GetBytes("{\"op\":\"AlmacenarCert\",\"params\":{\"certificado\":\"" + new string('A', 20000) + "\"},\"id\":\"d\"}"));
            Task<string> ids = Task.Run(() => (string)host.Leer()["id"] + (string)host.Leer()["id"]);
            Assert.True(ids.Wait(10000));
            Assert.Equal("cd", ids.Result);

            // Ops with no result still get a reply that carries the id.
            Assert.Single(host.Op("HabilitarMensajes").Properties());
            host.Op("DeshabilitarMensajes");

            host.Proceso.StandardInput.Close();
            Assert.True(host.Proceso.WaitForExit(10000));
            Assert.Equal(0, host.Proceso.ExitCode);
        }
    }
}

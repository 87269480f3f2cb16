/*
 * Starts the built DigitalSignatureWrapper.dll under dotnet as a child process and exchanges
 * framed messages with it: a 4-byte length in BitConverter's machine byte order, then UTF-8 JSON.
 * Op numbers every request with an increasing id and asserts that the reply carries the same id,
 * so each request must get exactly one reply before the next is sent. The child and softhsm2-util
 * both read a SoftHSM2 config that keeps tokens inside this host's temp folder, which Dispose
 * deletes. INDRATOKEN_VENTANA names ventana.txt in the same folder, which PinTests write to supply
 * the values typed in the windows.
 */
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DigitalSignatureWrapper.Tests
{
    /// <summary>
    /// Starts the built program as the browser does, with a SoftHSM2 token folder of its own, and
    /// talks to it in framed messages.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const string Modulo = "/usr/lib/softhsm/libsofthsm2.so";
        /// <summary>
        /// A fresh temp directory for each Host keeps tokens from leaking between tests.
        /// </summary>
        public readonly string Carpeta = Directory.CreateTempSubdirectory("indratoken").FullName;
        public readonly StringBuilder Error = new StringBuilder();
        public readonly Process Proceso;
        private int id;

        public Host()
        {
            Directory.CreateDirectory(Path.Combine(Carpeta, "tokens"));
            // Tokens are file-backed under Carpeta/tokens, and SoftHSM logging is limited to
            // errors.
            File.WriteAllText(Path.Combine(Carpeta, "softhsm2.conf"),
                $"directories.tokendir = {Carpeta}/tokens\nobjectstore.backend = file\nlog.level = ERROR\n");
            ProcessStartInfo inicio = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "DigitalSignatureWrapper.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            inicio.Environment["SOFTHSM2_CONF"] = Path.Combine(Carpeta, "softhsm2.conf");
            inicio.Environment["INDRATOKEN_VENTANA"] = Path.Combine(Carpeta, "ventana.txt");
            Proceso = Process.Start(inicio);
            // The handler runs on another thread, hence the lock. Stdout is not read this way
            // because Leer takes raw frames from its BaseStream.
            Proceso.ErrorDataReceived += (s, e) => { lock (Error) Error.AppendLine(e.Data); };
            Proceso.BeginErrorReadLine();
        }

        /// <summary>
        /// Initializes the free token with softhsm2-util; call it before the module is loaded.
        /// </summary>
        public void NuevoToken(string etiqueta, string puk = "12345678", string pin = "1234")
        {
            // --free initializes the first uninitialized slot, and the PUK is passed as the
            // security officer PIN. Stdout is drained before WaitForExit so a full pipe cannot
            // block the tool.
            ProcessStartInfo util = new ProcessStartInfo("softhsm2-util", $"--init-token --free --label {etiqueta} --so-pin {puk} --pin {pin}")
            {
                RedirectStandardOutput = true
            };
            util.Environment["SOFTHSM2_CONF"] = Path.Combine(Carpeta, "softhsm2.conf");
            using Process p = Process.Start(util);
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        public void Escribir(byte[] cuerpo)
        {
            Stream entrada = Proceso.StandardInput.BaseStream;
            entrada.Write(BitConverter.GetBytes(cuerpo.Length));
            entrada.Write(cuerpo);
            // Without Flush the child may not see the frame.
            entrada.Flush();
        }

        public JObject Leer()
        {
            Stream salida = Proceso.StandardOutput.BaseStream;
            byte[] cabecera = new byte[4];
            // ReadExactly throws if the child closes stdout partway through a frame, instead of
            // returning a short read.
            salida.ReadExactly(cabecera);
            byte[] cuerpo = new byte[BitConverter.ToInt32(cabecera)];
            salida.ReadExactly(cuerpo);
            return JObject.Parse(Encoding.UTF8.GetString(cuerpo));
        }

        public JObject Op(string op, object parametros = null)
        {
            // The id is incremented first, so the first request carries id 1.
            JObject peticion = new JObject { ["op"] = op, ["id"] = ++id };
            if (parametros != null) peticion["params"] = JObject.FromObject(parametros);
            Escribir(Encoding.UTF8.GetBytes(peticion.ToString()));
            JObject respuesta = Leer();
            Assert.Equal(id, (int)respuesta["id"]);
            return respuesta;
        }

        /// <summary>
        /// Casting fails if the reply has no boolean result, such as an error reply.
        /// </summary>
        public bool R(string op, object parametros = null)
        {
            return (bool)Op(op, parametros)["result"];
        }

        /// <summary>
        /// The CKR name that DescripcionError gives for the last op.
        /// </summary>
        public string Ckr()
        {
            return (string)Op("DescripcionError")["result"];
        }

        /// <summary>
        /// One initialized token (PUK 12345678, PIN 1234), the module loaded and the token selected.
        /// </summary>
        public Host ConToken(string etiqueta = "Prueba", bool login = true)
        {
            // The token must exist before CargarLibreria loads the module.
            NuevoToken(etiqueta);
            Assert.True(R("CargarLibreria", new { nombredll = Modulo }));
            Assert.True(R("SeleccionarToken", new { etiqueta }));
            if (login) Assert.True(R("Login", new { pin = "1234" }));
            return this;
        }

        public void Dispose()
        {
            // Closing stdin ends the program's read loop; it gets 10 seconds to exit before being
            // killed, and only then is the folder deleted.
            Proceso.StandardInput.Close();
            if (!Proceso.WaitForExit(10000)) Proceso.Kill();
            Directory.Delete(Carpeta, true);
        }
    }
}

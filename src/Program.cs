using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text;
using System.IO;

namespace DigitalSignatureWrapper
{
    /// <summary>
    /// Runs a loop over standard input and output: it reads one framed JSON request, dispatches it
    /// by "op", copies the request "id" into the reply and writes one framed reply.
    /// </summary>
    class Program
    {
        // Objeto concreto Stream que representa el mensaje JSON de entrada proveniente de la página web
        // Compuesto de una longitud de 4 bytes en la cabecera
        // y el mensaje JSON en UTF8 con la longitud indicada
        static Stream stdin = Console.OpenStandardInput();

        // Objeto concreto Stream que representa el mensaje JSON de salida a la página web
        // Compuesto de una longitud de 4 bytes en la cabecera 
        // y el mensaje JSON en UTF8 con la longitud indicada en la cabecerqa
        static Stream stdout = Console.OpenStandardOutput();

        /// <summary>
        /// Holds the most recently parsed request; CallMethod and the id copy in Main both read it
        /// after GetMessage returns true.
        /// </summary>
        static JObject inMessage;

        /// <summary>
        /// Punto de entrada del wrapper nativo js por entrada-salida standard
        /// </summary>
        /// <param name="args">No evaluado. Recibido por la página web. Irrelevante</param>
        static void Main(string[] args)
        {
            // Only GetMessage sets this, and only when standard input is at end of stream, so the
            // process lives as long as the page keeps its pipe open.
            Boolean terminate = false;
            while (!terminate)
            {
                // A false return without terminate means the frame was rejected; nothing is sent
                // and the loop waits for the next frame.
                if (GetMessage(ref terminate))
                {
                    // An op with no result (HabilitarMensajes, DeshabilitarMensajes) is answered
                    // with an empty object. The reply carries the caller's id so the page can match
                    // replies to requests; the op result itself never sets it.
                    JObject returnMessage = CallMethod() ?? new JObject();
                    returnMessage["id"] = inMessage["id"];
                    SendMessage(returnMessage);
                }
            }
        }

        /// <summary>
        /// Obtiene el mensaje JSON de entrada proveniente de la aplicación client-side
        /// Desde el objeto Stream stdin obtieene el texto JSON
        /// y lo deja accesible en forma de objeto JSON en el objeto inMessage
        /// </summary>
        /// <param name="terminate">Marca si el wrapper nativo posee terminar</param>
        /// <returns>Flag si hay un mensaje disponible</returns>
        private static Boolean GetMessage(ref Boolean terminate)
        {
            try
            {
                // Read length of message to be read
                Byte[] lenBytes = new Byte[4];

                // The first four bytes are the length header; the pipe may hand them over in
                // pieces, so reading goes on until all four are in or the input ends.
                int byteCount = stdin.ReadAtLeast(lenBytes, 4, false);

                // Zero bytes means the other end closed standard input, the normal way to stop the
                // helper.
                if (byteCount == 0)
                {
                    terminate = true;
                    // Probablemente nos eliminaron
                    return false;
                }
                else if (byteCount != 4)
                {
                    throw new System.Exception("Error al recibir el header");
                }

                CustomLogger.traceSimpleLog("Extrayendo longitud mensaje JSON ...");
                // Reads the length in host byte order, matching BitConverter.GetBytes in
                // SendMessage. For example, header bytes 2A 00 00 00 give 42.
                int totBytes = BitConverter.ToInt32(lenBytes, 0);
                CustomLogger.traceSimpleLog("Longitud mensaje JSON en cabecera: " + totBytes);

                // The body is read into a buffer of the length in the header, over as many reads
                // as the pipe needs; the check below rejects a frame cut short by the end of input.
                Byte[] inBytes = new Byte[totBytes];
                byteCount = stdin.ReadAtLeast(inBytes, totBytes, false);
                CustomLogger.traceSimpleLog("Longitud mensaje JSON en entrada: " + byteCount);

                // An empty body is refused as well, since no JSON object can be parsed from zero
                // bytes.
                if (totBytes == 0 || byteCount != totBytes)
                {
                    throw new System.Exception("La longitud recibida no coincide con la indicada");
                }
                else
                {
                    CustomLogger.traceSimpleLog("Mensaje JSON recibido: " + Encoding.UTF8.GetString(inBytes));
                    inMessage = JObject.Parse(Encoding.UTF8.GetString(inBytes));
                    CustomLogger.traceSimpleLog("Mensaje JSON parseado: " + inMessage.ToString());

                }
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Control the exception!!!!\n{0}", ex);
                return false;
            }
            
        }

        /// <summary>
        /// Maps the "op" string to one Wrapper call. "params" is cast to JObject only for the ops
        /// that take it, and an exception from any call is returned as {"err": message} rather than
        /// ending the loop.
        /// </summary>
        private static JObject CallMethod()
        {
            CustomLogger.traceSimpleLog("Procesando operación: " + inMessage["op"].ToString());
            #region operaciones
            try
            {
                // The op names are matched case-sensitively and must match the page's strings
                // exactly.
                switch (inMessage["op"].ToString())
                {
                    
                    case ("Tokens"):
                        return Wrapper.Tokens();

                    case ("TokenSeleccionado"):
                        return Wrapper.TokenSeleccionado();

                    case ("CargarLibreria"):
                        return Wrapper.CargarLibreria((JObject)inMessage["params"]);

                    case ("CargarLibreriasSeleccionarToken"):
                        return Wrapper.CargarLibreriasSeleccionarToken((JObject)inMessage["params"]);

                    case ("SeleccionTokenPorFiltro"):
                        return Wrapper.SeleccionTokenPorFiltro((JObject)inMessage["params"]);

                    case ("SeleccionarToken"):
                        return Wrapper.SeleccionarToken((JObject)inMessage["params"]);

                    case ("ObtenerInfoToken"):
                        return Wrapper.ObtenerInfoToken((JObject)inMessage["params"]);

                    case ("AgregarFiltro"):
                        return Wrapper.AgregarFiltro((JObject)inMessage["params"]);

                    case ("BorrarFiltros"):
                        return Wrapper.BorrarFiltros();

                    case ("InicializarToken"):
                        return Wrapper.InicializarToken((JObject)inMessage["params"]);

                    case ("EliminarCertificados"):
                        return Wrapper.EliminarCertificados((JObject)inMessage["params"]);

                    case ("EliminarTodo"):
                        return Wrapper.EliminarTodo((JObject)inMessage["params"]);

                    case ("GenerarParClavesRSA"):
                        return Wrapper.GenerarParClavesRSA((JObject)inMessage["params"]);

                    case ("AlmacenarCert"):
                        return Wrapper.AlmacenarCert((JObject)inMessage["params"]);

                    case ("AlmacenarCertClaveRSA"):
                        return Wrapper.AlmacenarCertClaveRSA((JObject)inMessage["params"]);

                    case ("PrimerCertificado"):
                        return Wrapper.PrimerCertificado((JObject)inMessage["params"]);

                    case ("SiguienteCertificado"):
                        return Wrapper.SiguienteCertificado((JObject)inMessage["params"]);

                    case ("CambiarPIN"):
                        return Wrapper.CambiarPIN((JObject)inMessage["params"]);

                    case ("CambiarPUK"):
                        return Wrapper.CambiarPUK((JObject)inMessage["params"]);

                    case ("DesbloquearPIN"):
                        return Wrapper.DesbloquearPIN((JObject)inMessage["params"]);

                    case ("UsuarioCambiarPIN"):
                        return Wrapper.UsuarioCambiarPIN();

                    case ("UsuarioCambiarPUK"):
                        return Wrapper.UsuarioCambiarPUK();

                    case ("UsuarioDesbloquearPIN"):
                        return Wrapper.UsuarioDesbloquearPIN();

                    case ("MixtoCambiarPIN"):
                        return Wrapper.MixtoCambiarPIN((JObject)inMessage["params"]);

                    case ("MixtoCambiarPUK"):
                        return Wrapper.MixtoCambiarPUK((JObject)inMessage["params"]);

                    case ("MixtoDesbloquearPIN"):
                        return Wrapper.MixtoDesbloquearPIN((JObject)inMessage["params"]);

                    case ("ObjetoValor"):
                        return Wrapper.ObjetoValor();

                    case ("ObjetoFiltro"):
                        return Wrapper.ObjetoFiltro();

                    case ("ObjetoCertificado"):
                        return Wrapper.ObjetoCertificado();

                    case ("ObjetoInfoToken"):
                        return Wrapper.ObjetoInfoToken();

                    case ("ObjetoInfoTokens"):
                        return Wrapper.ObjetoInfoTokens();

                    case ("ImportarPKCS12"):
                        return Wrapper.ImportarPKCS12((JObject)inMessage["params"]);

                    case ("EliminarClaveSinCertificado"):
                        return Wrapper.EliminarClaveSinCertificado((JObject)inMessage["params"]);

                    case ("DescargarLibreria"):
                        return Wrapper.DescargarLibreria();

                    case ("VersionLibreria"):
                        return Wrapper.VersionLibreria();

                    case ("VersionProducto"):
                        return Wrapper.VersionProducto();

                    case ("TotalLectores"):
                        return Wrapper.TotalLectores();

                    case ("TotalToken"):
                        return Wrapper.TotalToken((JObject)inMessage["params"]);

                    case ("HabilitarMensajes"):
                        Wrapper.HabilitarMensajes();
                        return null;

                    case ("DeshabilitarMensajes"):
                        Wrapper.DeshabilitarMensajes();
                        return null;

                    case ("EtiquetaTokenSeleccionado"):
                        return Wrapper.EtiquetaTokenSeleccionado();

                    case ("CertFirmaOutlook"):
                        return Wrapper.CertFirmaOutlook((JObject)inMessage["params"]);

                    case ("CertCifradoOutlook"):
                        return Wrapper.CertCifradoOutlook((JObject)inMessage["params"]);

                    case ("BloquearExtraerSmartCard"):
                        return Wrapper.BloquearExtraerSmartCard((JObject)inMessage["params"]);

                    case ("ActivarBarra"):
                        return Wrapper.ActivarBarra();

                    case ("DesactivarBarra"):
                        return Wrapper.DesactivarBarra();

                    case ("NumeroError"):
                        return Wrapper.NumeroError();

                    case ("DescripcionError"):
                        return Wrapper.DescripcionError();

                    case ("GenerarParClavesRSAPkcs10"):
                        return Wrapper.GenerarParClavesRSAPkcs10((JObject)inMessage["params"]);

                    case ("MostrarCertificado"):
                        return Wrapper.MostrarCertificado((JObject)inMessage["params"]);

                    case ("Login"):
                        return Wrapper.Login((JObject)inMessage["params"]);

                    // An unknown op is not an exception; it answers with an "err" text naming the
                    // op, so the page still gets a reply with its id.
                    default:
                        CustomLogger.traceSimpleLog("Operación " + inMessage["op"].ToString() + " no implementada en aplicación nativa");
                        JObject retObj = new JObject();
                        retObj.Add("err", "Operación " + inMessage["op"].ToString() + " no implementada en aplicación nativa");
                        return retObj;
                }
            }
            catch (System.Exception ex)
            {
                // Details go to standard error because standard output carries only framed
                // replies; any extra bytes there would corrupt the next length header.
                Console.Error.WriteLine("Fallo llamando al método de la API\n{0}", ex);
                JObject returnObj = new JObject();
                returnObj.Add("err", ex.Message);
                return returnObj;
            }
            #endregion operaciones

        }

        /// <summary>
        /// Writes a four-byte length followed by the UTF-8 JSON body, the same framing that
        /// GetMessage reads.
        /// </summary>
        private static void SendMessage(JObject returnMessage)
        {
            // Send the response message
            try
            {
                // The length is counted in UTF-8 bytes, not characters. For example, "ñ" counts as
                // 2, so a reply {"a":"ñ"} is 11 bytes.
                Int32 howManyBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(returnMessage)).Length;

                CustomLogger.traceSimpleLog("Mensaje JSON resultado: " + returnMessage.ToString());
                // The header has to go out before the body, and both have to come from the same
                // serialization, or the reader on the page side loses frame alignment.
                stdout.Write(BitConverter.GetBytes(howManyBytes), 0, 4);
                stdout.Write(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(returnMessage)), 0, howManyBytes);

            }
            catch (System.Exception ex)
            {
                Console.Error.WriteLine("Fallo en el envio\n{0}", ex);
            }
            
        }
    }
}

using Newtonsoft.Json.Linq;
using indratoken;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace DigitalSignatureWrapper
{
    /// <summary>
    /// Each public method wraps one call on the shared gestp11 instance and returns JSON. Results
    /// go under RESULT_PARAM, and values the COM method fills in go under OUT_PARAMS.
    /// </summary>
    public static class Wrapper
    {

        /// <summary>
        /// These are public, non-readonly statics. Reassigning either one renames that key in every
        /// response built afterwards, including ones read back through Wrapper.RESULT_PARAM.
        /// </summary>
        public static string RESULT_PARAM = "result";
        public static string OUT_PARAMS = "outParams";

        /// <summary>
        /// There is a single instance for the whole process. The loaded library, the selected token
        /// and the added filters persist between calls, so call order matters: load and select
        /// first, then operate.
        /// </summary>
        public static indratoken.Gestp11 gestp11 = new indratoken.Gestp11();

        /// <summary>
        /// Obtener Lista de lectoress 
        /// </summary>
        public static JObject Tokens()
        {
            return SerializeResponse(gestp11.Tokens);
        }

        /// <summary>
        /// Etiqueta del token seleccionado 
        /// </summary>
        public static JObject TokenSeleccionado()
        {
            return SerializeResponse(gestp11.TokenSeleccionado);
        }

        #region Funciones Carga/Seleccion
        /// <summary>
        /// INICIALIZA Y CARGA LA LIBRERIA PARA QUE SE PUEDA UTILIZAR A PARTIR DE ESTE MOMENTO 
        /// </summary>
        public static JObject CargarLibreria(JObject args)
        {
            // A missing key and a JSON null both give null here, and so does a string whose text
            // is "null", because CheckValue compares the text. An empty string is passed through
            // as empty.
            string dll = CheckValue(args.SelectToken("nombredll")) ? args.SelectToken("nombredll").ToString() : null;

            return SerializeResponse(gestp11.CargarLibreria(dll));
        }

        /// <summary>
        /// CARGA LA LIBRERIA DADO EL STRING (libreria) DE LAS LIBRERIAS DISPONIBLES, Y EL NUMERO DE SERIE
        /// </summary>
        public static JObject CargarLibreriasSeleccionarToken(JObject args)
        {
            string lib = CheckValue(args.SelectToken("librerias")) ? args.SelectToken("librerias").ToString() : null;
            string num_serie = CheckValue(args.SelectToken("numeroserie")) ? args.SelectToken("numeroserie").ToString() : null;

            return SerializeResponse(gestp11.CargarLibreriasSeleccionarToken(lib, num_serie));
        }

        /// <summary>
        /// DEVUELVE EL LOTE DE CERTIFICADOS QUE CUMPLEN CON LAS CONDICIONES ESTABLECIDAS EN EL FILTRO DESDE EL TOKEN SELECCIONADO
        /// SI NO SE HA SELECCIONADO UTILIZARA EL FILTRO
        /// </summary>
        public static JObject SeleccionTokenPorFiltro(JObject args)
        {
            InfoTokens tokens = DeserializeInfoTokens((JObject)args.SelectToken("ifiltros"));
            return SerializeResponse(gestp11.SeleccionTokenPorFiltro(tokens));
        }

        /// <summary>
        /// SELECCIONA EL PRIMER TOKEN QUE CUMPLA CON LA ETIQUETA INICIAL DE LOS LECTORES
        /// </summary>
        public static JObject SeleccionarToken(JObject args)
        {
            // With an empty args object, the empty strings below are sent. With a non-empty args
            // object, any key that is absent becomes null instead, so the two cases reach
            // SeleccionarToken differently.
            string fabricante = "";
            string modelo = "";
            string etiqueta = "";
            bool soloInicializados = false;
            if (args.HasValues)
            {
                fabricante = CheckValue(args.SelectToken("fabricante")) ? args.SelectToken("fabricante").ToString() : null;
                modelo = CheckValue(args.SelectToken("modelo")) ? args.SelectToken("modelo").ToString() : null;
                etiqueta = CheckValue(args.SelectToken("etiqueta")) ? args.SelectToken("etiqueta").ToString() : null;
                // The key is read exactly as "soloInicializdos", and callers must send that
                // spelling. bool.Parse accepts "true" and "false" in any case and throws on
                // anything else, such as 1.
                soloInicializados = CheckValue(args.SelectToken("soloInicializdos")) ? bool.Parse(args.SelectToken("soloInicializdos").ToString()) : false;
            }

            return SerializeResponse(gestp11.SeleccionarToken(fabricante, modelo, etiqueta, soloInicializados));
        }


        /// <summary>
        /// DEVUELVE INFORMACION DEL TOKEN QUE SE PASA
        /// </summary>
        /// <param name="valor">Token</param>
        /// <returns>Información del Token</returns>
        public static JObject ObtenerInfoToken(JObject args)
        {
            // If args has no values, a fresh valor is sent. If "cadena" is absent,
            // DeserializeValor catches the failure and returns null, and that null is what reaches
            // ObtenerInfoToken.
            valor iVal = new valor();
            if (args.HasValues)
            {
                iVal = DeserializeValor(args["cadena"]);
            }
            // outParams.valor carries the text that ObtenerInfoToken stored in iVal.
            return SerializeResponse(gestp11.ObtenerInfoToken(iVal), iVal, "string");
        }

        /// <summary>
        /// AÑADE UN FILTRO PARA BUSQUEDA
        /// </summary>
        public static JObject AgregarFiltro(JObject args)
        {
            Filtro filtro = null;
            if (args.HasValues)
            {
                // If any field cannot be converted, DeserializeFiltro returns null, and
                // AgregarFiltro is called with null rather than the call failing here.
                filtro = DeserializeFiltro(args["Filtro"]);
            }
            return SerializeResponse(gestp11.AgregarFiltro(filtro));
        }

        /// <summary>
        /// BORRAR LOS FILTROS
        /// </summary>
        public static JObject BorrarFiltros()
        {
            return SerializeResponse(gestp11.BorrarFiltros());
        }
        #endregion


        /// <summary>
        /// BORRA TODA LA INFORMACION DE TODOS LOS TOKEN
        /// </summary>
        public static JObject InicializarToken(JObject args)
        {
            string puk = null;
            string nuevoPuk = null;
            string nuevoPin = null;
            string etiqueta = null;

            if (args.HasValues)
            {
                puk = CheckValue(args.SelectToken("puk")) ? args.SelectToken("puk").ToString() : null;
                nuevoPuk = CheckValue(args.SelectToken("nuevoPuk")) ? args.SelectToken("nuevoPuk").ToString() : null;
                nuevoPin = CheckValue(args.SelectToken("nuevoPin")) ? args.SelectToken("nuevoPin").ToString() : null;
                etiqueta = CheckValue(args.SelectToken("etiqueta")) ? args.SelectToken("etiqueta").ToString() : null;
            }
            // When there is no label, Type.Missing is passed so the COM optional parameter takes
            // its own default, instead of receiving a null or empty label.
            if (String.IsNullOrEmpty(etiqueta))
            {
                return SerializeResponse(gestp11.InicializarToken(puk, nuevoPuk, nuevoPin, Type.Missing));
            }
            return SerializeResponse(gestp11.InicializarToken(puk, nuevoPuk, nuevoPin, etiqueta));
        }

        #region Funciones Borrado y generacion
        /// <summary>
        /// ELIMINA UN CERTIFICADO DEL TOKEN
        /// </summary>
        /// <param name="borrarclaves">TRUE borra el certificado y las claves | FALSE borra solo el certificado </param>
        /// <param name="numero">Variable OUT con el Número de certificados eliminados</param>
        /// <returns>TRUE si el proceso ha ido correctamente | FALSE si hay algún error</returns>
        public static JObject EliminarCertificados(JObject args)
        {
            bool borrarclaves = false;
            valor numero = null;

            if (args.HasValues)
            {
                borrarclaves = CheckValue(args.SelectToken("borrarclaves")) ? bool.Parse(args.SelectToken("borrarclaves").ToString()) : false;
                // The value read here is overwritten just below. The "numero" key only has to be
                // parseable; its content has no effect.
                numero = DeserializeValor(args["numero"]);
            }

            // Porque la función devuelve un objeto dummy tipo IDispatch
            numero = gestp11.ObjetoValor();

            // The out value is read back as an int. The count deleted is returned in
            // outParams.numero.valor.
            return SerializeResponseEliminarCertificados( gestp11.EliminarCertificados(borrarclaves, numero), numero); 
        }

        /// <summary>
        /// PERMITE ELIMINAR TODOS LOS CERTIFICADOS DEL TOKEN
        /// </summary>
        public static JObject EliminarTodo(JObject args)
        {
            return SerializeResponse(gestp11.EliminarTodo());
        }

        /// <summary>
        /// GENERA UN PAR DE CLAVES RSA EN EL TOKEN SELECCIONADO QUE ESTA INICIALIZADO
        /// </summary>
        public static JObject GenerarParClavesRSA(JObject args)
        {
            int nbits = 0;
            string etiqueta = "";
            valor pkcs1 = new valor();
            valor pkcs1firmado = new valor(); 
            bool exportable = false;

            if (args.HasValues)
            {
                // Explicit JToken casts throw if the value cannot convert; for example, "abc" for
                // nbits throws. The defaults apply only when the key is missing or null.
                nbits = CheckValue(args.SelectToken("nbits")) ? (int) args.SelectToken("nbits") : 0;
                etiqueta = CheckValue(args.SelectToken("etiqueta")) ? (string) args.SelectToken("etiqueta") : string.Empty;
                // A pkcs1 valor holds the input JToken, or null. After the call the same objects
                // are read for outParams, so GenerarParClavesRSA is expected to have filled them
                // with strings.
                pkcs1 = CheckValue(args.SelectToken("pkcs1")) ? DeserializeValor(args.SelectToken("pkcs1")) : new valor();
                pkcs1firmado = CheckValue(args.SelectToken("pkcs1firmado")) ? DeserializeValor(args.SelectToken("pkcs1firmado")) : new valor();
                exportable = CheckValue(args.SelectToken("exportable")) ? (bool) args.SelectToken("exportable") : false;
            }
            return SerializeResponse(gestp11.GenerarParClavesRSA(nbits, etiqueta, pkcs1, pkcs1firmado, exportable), pkcs1, pkcs1firmado);
        }

        #endregion

        #region Funciones Codificadas

        /// <summary>
        /// GUARDA EL CERTIFICADO EN EL TOKEN SELECCIONADO
        /// </summary>
        /// <param name="certificado">Certificado</param>
        /// <returns>TRUE si el proceso ha ido correctamente | FALSE si hay algún error</returns>
        public static JObject AlmacenarCert(JObject args)
        {
            string certificado = "";

            if (args.HasValues)
            {
                certificado = CheckValue(args.SelectToken("certificado")) ? args.SelectToken("certificado").ToString() : string.Empty;
            }

            return SerializeResponse(gestp11.AlmacenarCert(certificado));
        }

        /// <summary>
        /// GUARDA EL CERTIFICADO Y LA CLAVE PRIVADA EN EL TOKEN SELECCIONADO
        /// </summary>
        /// <param name="certificado">Certificado</param>
        /// <returns>TRUE si el proceso ha ido correctamente | FALSE si hay algún error</returns>
        public static JObject AlmacenarCertClaveRSA(JObject args)
        {
            string certificado = "";
            string etiquetapk = "";
            string n = "";
            string e = "";
            string d = "";
            string p = "";
            string q = "";
            string e1 = "";
            string e2 = "";
            string coef = "";
            bool exportable = false;
            string pkid = "";

            if (args.HasValues)
            {
                certificado = CheckValue(args.SelectToken("certificado")) ? args.SelectToken("certificado").ToString() : string.Empty;
                etiquetapk = CheckValue(args.SelectToken("etiquetapk")) ? args.SelectToken("etiquetapk").ToString() : string.Empty;
                n = CheckValue(args.SelectToken("n")) ? args.SelectToken("n").ToString() : string.Empty;
                e = CheckValue(args.SelectToken("e")) ? args.SelectToken("e").ToString() : string.Empty;
                d = CheckValue(args.SelectToken("d")) ? args.SelectToken("d").ToString() : string.Empty;
                p = CheckValue(args.SelectToken("p")) ? args.SelectToken("p").ToString() : string.Empty;
                q = CheckValue(args.SelectToken("q")) ? args.SelectToken("q").ToString() : string.Empty;
                e1 = CheckValue(args.SelectToken("e1")) ? args.SelectToken("e1").ToString() : string.Empty;
                e2 = CheckValue(args.SelectToken("e2")) ? args.SelectToken("e2").ToString() : string.Empty;
                coef = CheckValue(args.SelectToken("coef")) ? args.SelectToken("coef").ToString() : string.Empty;
                // exportable goes through bool.Parse on the token text. A JSON boolean gives
                // "True" or "False", which parses; a number does not.
                exportable = CheckValue(args.SelectToken("exportable")) ? bool.Parse(args.SelectToken("exportable").ToString()) : false;
                pkid = CheckValue(args.SelectToken("pkid")) ? args.SelectToken("pkid").ToString() : string.Empty;
            }

            return SerializeResponse(gestp11.AlmacenarCertClaveRSA(
                certificado,etiquetapk, n, e, d, p, q, e1, e2, coef, exportable, pkid)
                );
        }

        /// <summary>
        /// MUESTRA EL PRIMER CERTIFICADO DEL TOKEN
        /// </summary>
        public static JObject PrimerCertificado(JObject args)
        {

            certificado oCert = new certificado();
            if (args.HasValues)
            {
                // DeserializeCertificado requires every certificate field to be present. A missing
                // key throws, and nothing here catches it.
                oCert = DeserializeCertificado(args.SelectToken("certificado"));
            }
            // The certificate object passed in is the one serialized back, so the out value shows
            // the state after PrimerCertificado has run.
            return SerializeResponse(gestp11.PrimerCertificado(oCert), "certificado", oCert);
        }

        /// <summary>
        /// MUESTRA EL SIGUIENTE CERTIFICADO DEL TOKEN
        /// </summary>
        public static JObject SiguienteCertificado(JObject args)
        {

            certificado oCert = new certificado();
            if (args.HasValues)
            {
                oCert = DeserializeCertificado(args.SelectToken("certificado"));
            }
            // Iteration goes through the shared gestp11 state. Call PrimerCertificado before
            // SiguienteCertificado.
            return SerializeResponse(gestp11.SiguienteCertificado(oCert), "certificado", oCert);
        }
        #endregion

        #region Funciones de PIN y PUK
        /// <summary>
        /// SI EL USUARIO YA SE HA LOGUEADO PERMITE CAMBIAR EL PIN
        /// </summary>
        public static JObject CambiarPIN(JObject args)
        {
            string antiguoPin = "";
            string nuevoPin = "";
            if (args.HasValues)
            {
                antiguoPin = CheckValue(args.SelectToken("antiguopin")) ? args.SelectToken("antiguopin").ToString() : string.Empty;
                nuevoPin = CheckValue(args.SelectToken("nuevopin")) ? args.SelectToken("nuevopin").ToString() : string.Empty;
            }

            return SerializeResponse(gestp11.CambiarPIN(antiguoPin, nuevoPin));
        }

        /// <summary>
        /// SI EL USUARIO YA SE HA LOGUEADO PERMITE CAMBIAR EL PUK
        /// </summary>
        public static JObject CambiarPUK(JObject args)
        {
            string antiguoPuk = "";
            string nuevoPuk = "";
            if (args.HasValues)
            {
                antiguoPuk = CheckValue(args.SelectToken("antiguopuk")) ? args.SelectToken("antiguopuk").ToString() : string.Empty;
                nuevoPuk = CheckValue(args.SelectToken("nuevopuk")) ? args.SelectToken("nuevopuk").ToString() : string.Empty;
            }
            return SerializeResponse(gestp11.CambiarPUK(antiguoPuk, nuevoPuk));
        }

        /// <summary>
        /// PERMITE DESBLOQUEAR EL TOKEN CON EL PUK INDICADO
        /// </summary>
        public static JObject DesbloquearPIN(JObject args)
        {
            string puk = "";
            string nuevoPin = "";
            if (args.HasValues)
            {
                puk = CheckValue(args.SelectToken("puk")) ? args.SelectToken("puk").ToString() : string.Empty;
                nuevoPin = CheckValue(args.SelectToken("nuevopin")) ? args.SelectToken("nuevopin").ToString() : string.Empty;
            }
            return SerializeResponse(gestp11.DesbloquearPIN(puk, nuevoPin));
        }

        /// <summary>
        /// INCIALIZA EL PROCESO DE CAMBIAR PIN, SE LEVANTA UNA VENTANA
        /// </summary>
        public static JObject UsuarioCambiarPIN()
        {
            // This opens a window and blocks until the user closes it.
            return SerializeResponse(gestp11.UsuarioCambiarPIN());
        }

        /// <summary>
        /// INICIALIZA EL PROCESO DE CAMBIAR PUK, SE INICIA UNA VENTANA PARA EL CAMBIO
        /// </summary>
        public static JObject UsuarioCambiarPUK()
        {
            return SerializeResponse(gestp11.UsuarioCambiarPUK());
        }

        /// <summary>
        /// INICIALIZA EL PROCESO DE DESBLOQUEO DEL TOKEN, SE LEVANTA UNA VENTANA
        /// </summary>
        public static JObject UsuarioDesbloquearPIN()
        {
            return SerializeResponse(gestp11.UsuarioDesbloquearPIN());
        }

        /// <summary>
        /// PERMITE CAMBIAR EL PIN PERO PIDE POR UN PUK VALIDO
        /// </summary>
        public static JObject MixtoCambiarPIN(JObject args)
        {
            string pin = "";
            if (args.HasValues)
            {
                pin = CheckValue(args.SelectToken("pin")) ? args.SelectToken("pin").ToString() : string.Empty;
            }

            return SerializeResponse(gestp11.MixtoCambiarPIN(pin));
        }

        /// <summary>
        /// PERMITE CAMBIAR EL PUK PERO PIDE POR UN PUK VALIDO, QUE SERA EL NUEVO
        /// </summary>
        public static JObject MixtoCambiarPUK(JObject args)
        {
            string puk = "";
            if (args.HasValues)
            {
                puk = CheckValue(args.SelectToken("puk")) ? args.SelectToken("puk").ToString() : string.Empty;
            }

            return SerializeResponse(gestp11.MixtoCambiarPUK(puk));
        }

        /// <summary>
        /// PERMITE DESBLOQUEAR EL PIN PERO PIDE UN PUK VALIDO
        /// </summary>
        public static JObject MixtoDesbloquearPIN(JObject args)
        {
            string puk = "";
            if (args.HasValues)
            {
                puk = CheckValue(args.SelectToken("puk")) ? args.SelectToken("puk").ToString() : string.Empty;
            }

            return SerializeResponse(gestp11.MixtoDesbloquearPIN(puk));
        }
        #endregion

        /// <summary>
        /// FUNCION AUXILIAR PARA UTILIZAR EN LOS METODOS QUE NECESITAN UN OBJETO VALOR PARA ASIGNAR SALIDA
        /// </summary>
        public static JObject ObjetoValor()
        {
            // This always gives {"result":{"valor":null}} and never touches gestp11.
            return SerializeResponse(new valor(), "null");
        }

        public static JObject ObjetoFiltro()
        {
            return SerializeResponse(gestp11.ObjetoFiltro());
        }

        public static JObject ObjetoCertificado()
        {
            return SerializeResponse(new certificado());
        }

        public static JObject ObjetoInfoToken()
        {
            return SerializeResponse(new InfoToken());
        }

        public static JObject ObjetoInfoTokens()
        {
            return SerializeResponse(new InfoTokens());
        }

        #region Funciones Extra

        /// <summary>
        /// IMPORTA EL PKCS12 DESDE EL DISCO DURO A LA SMARTCARD
        /// </summary>
        public static JObject ImportarPKCS12(JObject args)
        {
            string pkcs12 = "";
            string password = "";
            int level = 0;
            bool exportable = false;
            bool importHasPkCertsOnly = false;
            string pkid = "";

            if (args.HasValues)
            {
                pkcs12 = CheckValue(args.SelectToken("pkcs12")) ? args.SelectToken("pkcs12").ToString() : string.Empty;
                password = CheckValue(args.SelectToken("password")) ? args.SelectToken("password").ToString() : string.Empty;
                // level must convert to int. Its meaning is decided by ImportarPKCS12.
                level = CheckValue(args.SelectToken("level")) ? (int) args.SelectToken("level") : 0;
                exportable = CheckValue(args.SelectToken("exportable")) ? bool.Parse(args.SelectToken("exportable").ToString()) : false;
                importHasPkCertsOnly = CheckValue(args.SelectToken("importHasPkCertsOnly")) ? bool.Parse(args.SelectToken("importHasPkCertsOnly").ToString()) : false;
                pkid = CheckValue(args.SelectToken("pkid")) ? args.SelectToken("pkid").ToString() : string.Empty;
            }

            return SerializeResponse(gestp11.ImportarPKCS12(pkcs12, password, level, exportable, importHasPkCertsOnly, pkid));
        }
        
        /// <summary>
        /// PERMITE ELIMINAR UN PAR DE CLAVES SIN CERTIFICAOD ASOCIADOS
        /// </summary>
        public static JObject EliminarClaveSinCertificado(JObject args)
        {
            string etiqueta = "";
            if (args.HasValues)
            {
                etiqueta = CheckValue(args.SelectToken("etiqueta")) ? args.SelectToken("etiqueta").ToString() : string.Empty;
            }
            return SerializeResponse(gestp11.EliminarClaveSinCertificado(etiqueta));
        }

        /// <summary>
        /// DEVUELVE LA LIBRERIA SELECCIONADA ACTUALMENTE
        /// </summary>
        public static JObject DescargarLibreria()
        {
            return SerializeResponse(gestp11.DescargarLibreria());
        }

        /// <summary>
        /// VERSION DE LA LIBRERIA
        /// </summary>
        public static JObject VersionLibreria()
        {
            return SerializeResponse(gestp11.VersionLibreria());
        }

        /// <summary>
        /// VERSION DEL PRODUCTO
        /// </summary>
        public static JObject VersionProducto()
        {
            return SerializeResponse(gestp11.VersionProducto());
        }
        #endregion

        #region Numero de Tokens

        /// <summary>
        /// DEVUELVE EL TOTAL DE LECTORES
        /// </summary>
        public static JObject TotalLectores()
        {
            return SerializeResponse(gestp11.TotalLectores());
        }

        /// <summary>
        /// DEVUELVE EL TOTAL DE LECTORES QUE CUMPLEN CIERTO FILTRO
        /// </summary>
        public static JObject TotalToken(JObject args)
        {
            string fabricante = "";
            string modelo = "";
            string etiqueta = "";

            if (args.HasValues)
            {
                fabricante = CheckValue(args.SelectToken("fabricante")) ? args.SelectToken("fabricante").ToString() : string.Empty;
                modelo = CheckValue(args.SelectToken("modelo")) ? args.SelectToken("modelo").ToString() : string.Empty;
                etiqueta = CheckValue(args.SelectToken("etiqueta")) ? args.SelectToken("etiqueta").ToString() : string.Empty;
            }

            return SerializeResponse(gestp11.TotalToken(fabricante, modelo, etiqueta));
        }
        #endregion

        #region Mensajes/Ventanas
        /// <summary>
        /// HABILITA LOS MENSAJES DE ERROR A TRAVÉS DE VENTANAS
        /// </summary>
        public static JObject HabilitarMensajes()
        {
            // Returns null instead of a JObject, unlike ActivarBarra and DesactivarBarra, which
            // return an empty object. Callers must handle both.
            gestp11.HabilitarMensajes();
            return null;
        }

        /// <summary>
        /// DESHABILITA LOS MENSAJES DE ERROR A TRAVÉS DE VENTANAS
        /// </summary>
        public static JObject DeshabilitarMensajes()
        {
            gestp11.DeshabilitarMensajes();
            return null;
        }

        /// <summary>
        /// INDICA QUE LA BARRA DE PROGRESO DE LA SMARTCARD ESTARÁ ACTIVADA
        /// </summary>
        public static JObject ActivarBarra()
        {
            gestp11.ActivarBarra();
            return new JObject();
        }

        /// <summary>
        /// INDICA QUE LA BARRA DE PROGRESO NO ESTARÁ ACTIVADA
        /// </summary>
        public static JObject DesactivarBarra()
        {
            gestp11.DesactivarBarra();
            return new JObject();
        }
        #endregion

        /// <summary>
        /// ETIQUETA QUE TIENE EL TOKEN SELECCIONADO
        /// </summary>
        public static JObject EtiquetaTokenSeleccionado()
        {
            return SerializeResponse(gestp11.EtiquetaTokenSeleccionado());
        }


        #region Outlook
        /// <summary>
        /// MARCA EL CERTIFICADO COMO FIRMA Y PERMITE FIRMAR MENSAJES EN OUTLOOK
        /// </summary>
        public static JObject CertFirmaOutlook(JObject args)
        {
            string certificado = "";

            if (args.HasValues)
            {
                certificado = CheckValue(args.SelectToken("certificado")) ? args.SelectToken("certificado").ToString() : string.Empty;
            }

            return SerializeResponse(gestp11.CertFirmaOutlook(certificado));
        }

        /// <summary>
        /// MARCA EL CERTIFICADO COMO ENCRIPTADO Y PERMITE ENCRIPTAR MENSAJES EN OUTLOOK
        /// </summary>
        public static JObject CertCifradoOutlook(JObject args)
        {
            string certificado = "";

            if (args.HasValues)
            {
                // Unlike the keyed methods, this reads the value of the first property in args,
                // whatever its name, so the order of properties matters.
                certificado = (string)args.Properties().First().Value;

            }
            return SerializeResponse(gestp11.CertCifradoOutlook(certificado));
        }
        #endregion 

        /// <summary>
        /// PERMITE EXTRAER LA TARJETA INTELIGENTE DEL LECTOR
        /// </summary>
        public static JObject BloquearExtraerSmartCard(JObject args)
        {
            bool activarBloqueo = false;

            if (args.HasValues)
            {
                // As in CertCifradoOutlook, only the first property of args is read, by position
                // and not by name.
                activarBloqueo = (bool)args.Properties().First().Value;

            }
            return SerializeResponse(gestp11.BloquearExtraerSmartCard(activarBloqueo));
        }
        #region Funciones para firma electronica
        /// <summary>
        /// CODIGO DEL ERROR OCURRIDO EN LAS FUNCIONES AVANZADAS
        /// </summary>
        public static JObject NumeroError()
        {
            return SerializeResponse(gestp11.NumeroError());
        }

        /// <summary>
        /// DESCRIPCION DEL ERROR OCURRIDO EN LAS FUNCIONES AVANZADAS
        /// </summary>
        public static JObject DescripcionError()
        {
            return SerializeResponse(gestp11.DescripcionError());
        }

        #endregion

        #region Funciones para firma y otras
        /// <summary>
        /// GENERA UN PAR DE CLAVES RSA EN EL TOKEN SELECCIONADO QUE ESTA INICIALIZADO
        /// </summary>
        public static JObject GenerarParClavesRSAPkcs10(JObject args)
        {
            int nbits = 0;
            string etiqueta = "";
            string asunto = "";
            valor pkcs10 = new valor();
            bool exportable = false;

            if (args.HasValues)
            {
                nbits = CheckValue(args.SelectToken("nbits")) ? (int) args.SelectToken("nbits") : 0;
                etiqueta = CheckValue(args.SelectToken("etiqueta")) ? args.SelectToken("etiqueta").ToString() : string.Empty;
                asunto = CheckValue(args.SelectToken("asunto")) ? args.SelectToken("asunto").ToString() : string.Empty;
                pkcs10 = CheckValue(args.SelectToken("pkcs10")) ? DeserializeValor(args.SelectToken("pkcs10")) : new valor();
                exportable = CheckValue(args.SelectToken("exportable")) ? bool.Parse(args.SelectToken("exportable").ToString()) : false;
            }

            // The out value is read as a string, placed at outParams.pkcs10.valor.
            return SerializeResponsePkcs10(gestp11.GenerarParClavesRSAPkcs10(nbits, etiqueta, asunto, pkcs10, exportable), pkcs10);
        }
        #endregion


        #region Funciones utiles

        /// <summary>
        /// ABRE UNA VENTANA CON EL CERTIFICADO ESPECIFICADO
        /// </summary>
        public static JObject MostrarCertificado(JObject args)
        {
            string certificado = "";

            if (args.HasValues)
            {
                certificado = CheckValue(args.SelectToken("certificado")) ? args.SelectToken("certificado").ToString() : string.Empty;
            }

            return SerializeResponse(gestp11.MostrarCertificado(certificado));
        }


        /// <summary>
        /// REALIZA UN LOGIN SOBRE EL TOKEN SELECCIONADO USANDO EL PIN INDICADO
        /// </summary>
        public static JObject Login(JObject args)
        {
            string pin = "";

            if (args.HasValues)
            {
                pin = CheckValue(args.SelectToken("pin")) ? args.SelectToken("pin").ToString() : string.Empty;
            }

            return SerializeResponse(gestp11.Login(pin));
        }
        #endregion

        #region Funciones Serializacion

        /// <summary>
        /// Builds {"result":[...]} with one object per token, holding five fields. An empty
        /// collection gives an empty array.
        /// </summary>
        public static JObject SerializeResponse(InfoTokens tokens)
        {
            JArray arr = new JArray();

            foreach (InfoToken token in tokens)
            {
                JObject obj = new JObject();
                obj.Add("etiqueta",token.etiqueta);
                obj.Add("fabricante",token.fabricante);
                obj.Add("flags",token.flags);
                obj.Add("modelo",token.modelo);
                obj.Add("numeroserie",token.numeroserie);

                arr.Add(obj);
            }

            JObject res = new JObject();
            res.Add(RESULT_PARAM, arr);
            return res;

        }

        public static JObject SerializeResponse(InfoToken token)
        {
            JObject res = new JObject();
            JObject infoTokenObj = new JObject();
            infoTokenObj.Add("etiqueta", token.etiqueta);
            infoTokenObj.Add("fabricante", token.fabricante);
            infoTokenObj.Add("flags", token.flags);
            infoTokenObj.Add("modelo", token.modelo);
            infoTokenObj.Add("numeroserie", token.numeroserie);

            res.Add(RESULT_PARAM, infoTokenObj);
            return res;

        }

        public static JObject SerializeResponse(bool res)
        {
            JObject obj = new JObject();
            obj.Add(RESULT_PARAM, res);
            return obj;
        }

        public static JObject SerializeResponsePkcs10(bool res, valor outParam1)
        {
            JObject resObj = new JObject();
            JObject outParams = new JObject();
            JObject pkcs10 = new JObject();
            // The explicit string cast requires that valor holds a string or a null.
            pkcs10.Add("valor", (string)outParam1.valor);
            outParams.Add("pkcs10",pkcs10);
            resObj.Add(OUT_PARAMS, outParams);
            resObj.Add(RESULT_PARAM, res);
            return resObj;
        }

        public static JObject SerializeResponseEliminarCertificados(bool res, valor outParam1 )
        {
            JObject resObj = new JObject();
            JObject outParams = new JObject();
            JObject numero = new JObject();
            numero.Add("valor", (int)outParam1.valor);
            outParams.Add("numero", numero);
            resObj.Add(OUT_PARAMS, outParams);
            resObj.Add(RESULT_PARAM, res);
            return resObj;
        }

        public static JObject SerializeResponse(int res)
        {
            JObject obj = new JObject();
            obj.Add(RESULT_PARAM, res);
            return obj;
        }

        public static JObject SerializeResponse(string res)
        {
            JObject obj = new JObject();
            obj.Add(RESULT_PARAM, res);
            return obj;
        }

        public static JObject SerializeResponse(Filtro filtro)
        {
            JObject res = new JObject();
            JObject result = new JObject();
            // The not* flags are read through the IFiltro2 interface, because Filtro does not
            // expose them directly.
            result.Add("notasunto", ((IFiltro2)filtro).notasunto);
            result.Add("notemisor", ((IFiltro2)filtro).notemisor);
            result.Add("notnumerodeserie", ((IFiltro2)filtro).notnumerodeserie);
            result.Add("notpolitica", ((IFiltro2)filtro).notpolitica);
            result.Add("notusodeclave", ((IFiltro2)filtro).notusodeclave);
            result.Add("notusoextendidoclave", ((IFiltro2)filtro).notusoextendidoclave);
            result.Add("notvalidodesde", ((IFiltro2)filtro).notvalidodesde);
            result.Add("notvalidohasta", ((IFiltro2)filtro).notvalidohasta);

            // Each value is read with the argument false. The output key "numeroserie" is the one
            // that DeserializeFiltro reads.
            result.Add("asunto", filtro.get_asunto(false));
            result.Add("emisor", filtro.get_emisor(false));
            result.Add("numeroserie", filtro.get_numeroserie(false));
            result.Add("politica", filtro.get_politica(false));
            // The key-usage value is read through the indexer and emitted as an int, matching the
            // tipoUsoClave cast used when it is set.
            result.Add("usodeclave", (int) filtro[false]);
            result.Add("usoextendidoclave", filtro.get_usoextendidoclave(false));
            result.Add("validodesde", filtro.get_validodesde(false));
            result.Add("validohasta", filtro.get_validohasta(false));
            res.Add(RESULT_PARAM, result);

            return res;
        }

        public static JObject SerializeResponse(bool res, string paramName, certificado cert)
        {
            JObject resFuncion = new JObject();
            JObject outParam = new JObject();

            // This reuses the private serializer and unwraps its result, so the certificate sits
            // directly under outParams[paramName].
            outParam.Add(paramName, SerializeResponse(cert)[RESULT_PARAM]);
            resFuncion.Add(RESULT_PARAM, res);
            resFuncion.Add(OUT_PARAMS, outParam);
            return resFuncion;
        }

        private static JObject SerializeResponse(certificado certificado)
        {
            JObject res = new JObject();
            JObject result = new JObject();
            result.Add("asunto", certificado.asunto);
            result.Add("clavepublica", certificado.clavepublica);
            result.Add("emisor", certificado.emisor);
            result.Add("hash", certificado.hash);
            result.Add("numeroserie", certificado.numeroserie);
            result.Add("pkid", certificado.pkid);
            result.Add("politica", certificado.politica);
            result.Add("usodeclave", certificado.usodeclave);
            result.Add("usoextendidoclave", certificado.usoextendidoclave);
            result.Add("validodesde", certificado.validodesde);
            result.Add("validohasta", certificado.validohasta);
            result.Add("valorbinario", certificado.valorbinario);
            res.Add(RESULT_PARAM, result);

            return res;
        }

        /// <summary>
        /// type selects how valor is read: "int" or "string". Any other value, including the
        /// default, writes null without reading outParam1.valor at all.
        /// </summary>
        public static JObject SerializeResponse(bool resFunction, valor outParam1, string type = "null")
        {
            JObject resFuncion = new JObject();
            JObject outParams = new JObject();

            switch (type)
            {
                case "int":
                    outParams.Add("valor", (int)outParam1.valor);
                    break;
                case "string":
                    outParams.Add("valor", (string)outParam1.valor);
                    break;
                case "null":
                default:
                    outParams.Add("valor", (string)null);
                    break;
            }


            resFuncion.Add(OUT_PARAMS, outParams);
            resFuncion.Add(RESULT_PARAM, resFunction);
            return resFuncion;
        }

        /// <summary>
        /// This is the same switch as above, but the valor object goes under RESULT_PARAM and there
        /// is no bool result.
        /// </summary>
        public static JObject SerializeResponse(valor valor, string type = "null")
        {
            JObject res = new JObject();
            JObject result = new JObject();

            switch (type)
            {
                case "int":
                    result.Add("valor", (int)valor.valor);
                    break;
                case "string":
                    result.Add("valor", (string)valor.valor);
                    break;
                case "null":
                default:
                    result.Add("valor", (string)null);
                    break;
            }

            res.Add(RESULT_PARAM, result);
            return res;
        }

        /// <summary>
        /// Fixed key names are used: the first valor goes under pkcs1 and the second under
        /// pkcs1firmado. Both must hold a string or a null.
        /// </summary>
        public static JObject SerializeResponse(bool resFunction, valor outParam1, valor outParam2)
        {
            JObject resFuncion = new JObject();
            JObject outParams = new JObject();
            JObject pkcs1 = new JObject();
            JObject pkcs1firmado = new JObject();

            pkcs1.Add("valor", (string)outParam1.valor);
            pkcs1firmado.Add("valor", (string)outParam2.valor);
            outParams.Add("pkcs1", pkcs1);
            outParams.Add("pkcs1firmado", pkcs1firmado);

            resFuncion.Add(OUT_PARAMS, outParams);
            resFuncion.Add(RESULT_PARAM, resFunction);
            return resFuncion;
        }

        #endregion

        #region Funciones de Deserializacion
        /// <summary>
        /// Any conversion or lookup failure returns null for the whole filter, not a partial one. A
        /// not* flag that is missing or null defaults to false, and usodeclave defaults to 0.
        /// </summary>
        public static Filtro DeserializeFiltro(JToken jFiltro)
        {
            Filtro filtro = new Filtro();
            try
            {
                filtro.set_asunto(
                CheckValue(jFiltro["notasunto"]) ? (bool)jFiltro["notasunto"] : false,
                    (string) jFiltro["asunto"]
                    );

                filtro.set_emisor(
                CheckValue(jFiltro["notemisor"]) ? (bool)jFiltro["notemisor"] : false,
                    (string)jFiltro["emisor"]
                    );

                filtro.set_numeroserie(
                CheckValue(jFiltro["notnumerodeserie"]) ? (bool)jFiltro["notnumerodeserie"] : false,
                    (string)jFiltro["numeroserie"]
                    );

                filtro.set_politica(
                CheckValue(jFiltro["notpolitica"]) ? (bool)jFiltro["notpolitica"] : false,
                    (string)jFiltro["politica"]
                    );

                // Key usage is set through the indexer: the negation flag is the index and the
                // tipoUsoClave value is assigned.
                filtro[
                CheckValue(jFiltro["notusodeclave"]) ? (bool)jFiltro["notusodeclave"] : false
                ] = (tipoUsoClave) (CheckValue(jFiltro["usodeclave"]) ? (int)jFiltro["usodeclave"] : 0);

                filtro.set_usoextendidoclave(
                CheckValue(jFiltro["notusoextendidoclave"]) ? (bool)jFiltro["notusoextendidoclave"] : false,
                    (string)jFiltro["usoextendidoclave"]
                    );

                filtro.set_validodesde(
                CheckValue(jFiltro["notvalidodesde"]) ? (bool)jFiltro["notvalidodesde"] : false,
                    (string)jFiltro["validodesde"]
                    );

                filtro.set_validohasta(
                CheckValue(jFiltro["notvalidohasta"]) ? (bool)jFiltro["notvalidohasta"] : false,
                    (string)jFiltro["validohasta"]
                );
            } catch (Exception)
            {
                return null;
            }

            return filtro;
        }

        /// <summary>
        /// The stored valor is the "valor" JToken itself and is not converted. It is null when the
        /// token has no children. If jToken is null, the exception is caught and null is returned.
        /// </summary>
        public static valor DeserializeValor(JToken jToken)
        {
            valor val = new valor();

            try
            {
                val.valor = CheckValue(jToken.First) ? jToken["valor"] : null;
            } catch (Exception)
            {
                return null;
            }

            return val;
        }

        /// <summary>
        /// Each value of the object is expected to be an object with the fields read by DeserializeInfoToken.
        /// </summary>
        public static InfoTokens DeserializeInfoTokens(JObject jInfotokens)
        {
            InfoTokens infotokens = new InfoTokens();

            foreach (JProperty jInfotoken in jInfotokens.Properties())
            {
                infotokens.Add(DeserializeInfoToken((JObject) jInfotoken.Value) );
            }

            return infotokens;
        }

        public static InfoToken DeserializeInfoToken(JObject jInfotoken)
        {
            InfoToken infotoken = new InfoToken();

            infotoken.etiqueta = (string) jInfotoken["etiqueta"];
            infotoken.fabricante = (string) jInfotoken["fabricante"];
            // flags is cast to uint, so a negative or non-numeric value throws.
            infotoken.flags = (uint) jInfotoken["flags"];
            infotoken.modelo = (string) jInfotoken["modelo"];
            infotoken.numeroserie = (string) jInfotoken["numeroserie"];

            return infotoken;
        }

        public static certificado DeserializeCertificado(JToken jCertificado)
        {
            // Otra forma de crear objetos desde C#
            Type certType = Type.GetTypeFromCLSID(new Guid("601C5A58-8AF3-45DA-B452-EECC4D4CD495")) ?? typeof(certificado);
            // The object is created through COM from its CLSID. Where there is no COM (Linux)
            // GetTypeFromCLSID gives null, and the certificado class is created instead.
            certificado cert = Activator.CreateInstance(certType) as certificado;


            cert.asunto = jCertificado["asunto"].ToString();
            cert.clavepublica = jCertificado["clavepublica"].ToString();
            cert.emisor = jCertificado["emisor"].ToString();
            cert.hash = jCertificado["hash"].ToString();
            cert.numeroserie = jCertificado["numeroserie"].ToString();
            cert.pkid = jCertificado["pkid"].ToString();
            cert.politica = jCertificado["politica"].ToString();
            cert.usodeclave = (int) jCertificado["usodeclave"];
            cert.usoextendidoclave = jCertificado["usoextendidoclave"].ToString();
            cert.validodesde = jCertificado["validodesde"].ToString();
            cert.validohasta = jCertificado["validohasta"].ToString();
            cert.valorbinario = jCertificado["valorbinario"].ToString();

            return cert;
        }

        

        #endregion

        /// <summary>
        /// Returns true only for a non-null token whose text is not "null". This excludes JSON null
        /// and also the string "null". Empty strings and false count as present.
        /// </summary>
        public static bool CheckValue(JToken jToken)
        {
            if (jToken != null && !jToken.ToString().Equals("null"))
            {
                return true;
            }
            return false;
        }
    }

    



}

/*
 * Exercises listing, counting and selecting tokens on a Host where tokens Alfa and Beta are added
 * before the module named by Host.Modulo is loaded. Each reply is read through its result field,
 * plus outParams when the call fills an output object. Selecting by label, by filter object or by
 * serial number must change what the selected-token queries report, and failed matches must set
 * the error number and its name.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace DigitalSignatureWrapper.Tests
{
    public class TokensTests
    {
        /// <summary>
        /// Both tokens are added before the library is loaded. The listing then also holds an entry
        /// with an empty label, which is why three readers are counted.
        /// </summary>
        private static Host DosTokens()
        {
            Host host = new Host();
            host.NuevoToken("Alfa");
            host.NuevoToken("Beta");
            Assert.True(host.R("CargarLibreria", new { nombredll = Host.Modulo }));
            return host;
        }

        [Fact]
        public void ListaCuentaYSeleccionaTokens()
        {
            using Host host = DosTokens();
            JArray tokens = (JArray)host.Op("Tokens")["result"];
            // The labels are sorted before comparing, so no listing order is assumed.
            Assert.Equal(new[] { "", "Alfa", "Beta" }, tokens.Select(t => (string)t["etiqueta"]).Order());
            Assert.Equal("SoftHSM project", (string)tokens[0]["fabricante"]);
            Assert.Equal(3, (int)host.Op("TotalLectores")["result"]);
            // Partial values match: "Be" with model "SoftHSM" counts only Beta, one of the three
            // entries.
            Assert.Equal(1, (int)host.Op("TotalToken", new { etiqueta = "Be", modelo = "SoftHSM" })["result"]);

            Assert.True(host.R("SeleccionarToken", new { etiqueta = "Beta", soloInicializdos = true }));
            Assert.Equal("Beta", (string)host.Op("TokenSeleccionado")["result"]["etiqueta"]);
            Assert.Equal("Beta", (string)host.Op("EtiquetaTokenSeleccionado")["result"]);

            // A token object taken straight from the listing acts as the filter under key "0" of
            // ifiltros, and the selection moves from Beta to Alfa.
            JObject alfa = (JObject)tokens.First(t => (string)t["etiqueta"] == "Alfa");
            Assert.True(host.R("SeleccionTokenPorFiltro", new { ifiltros = new JObject { ["0"] = alfa } }));
            Assert.Equal("Alfa", (string)host.Op("EtiquetaTokenSeleccionado")["result"]);

            // Looking up Alfa by serial number joins its fields with semicolons as label, maker,
            // model, serial, flags, e.g. "Alfa;SoftHSM project;SoftHSM v2;" followed by the listed
            // serial and flags.
            JObject info = host.Op("ObtenerInfoToken", new { cadena = new { valor = (string)alfa["numeroserie"] } });
            Assert.True((bool)info["result"]);
            Assert.Equal($"Alfa;SoftHSM project;SoftHSM v2;{alfa["numeroserie"]};{alfa["flags"]}", (string)info["outParams"]["valor"]);
        }

        [Fact]
        public void LasReglasDeCoincidenciaDescartanTokens()
        {
            using Host host = DosTokens();
            // Nothing is selected after loading, so the selected label is empty; an unknown label
            // then fails, and the code is checked both as a number and by name.
            Assert.Equal("", (string)host.Op("EtiquetaTokenSeleccionado")["result"]);
            Assert.False(host.R("SeleccionarToken", new { etiqueta = "Zeta" }));
            Assert.Equal(0xE0, (int)host.Op("NumeroError")["result"]);
            Assert.Equal("CKR_TOKEN_NOT_PRESENT", host.Ckr());

            // Every label starts with "", but the free token is not initialized.
            Assert.True(host.R("SeleccionarToken", new { fabricante = "SoftHSM", etiqueta = "", soloInicializdos = true }));
            Assert.NotEqual("", (string)host.Op("EtiquetaTokenSeleccionado")["result"]);

            // A flag that no token has set rules every token out, even when the label matches.
            JObject filtro = new JObject { ["etiqueta"] = "Beta", ["fabricante"] = "", ["modelo"] = "", ["numeroserie"] = "", ["flags"] = 0x80000000u };
            Assert.False(host.R("SeleccionTokenPorFiltro", new { ifiltros = new JObject { ["0"] = filtro } }));
            // An unknown serial fails, and a maker that no token has counts zero.
            Assert.False(host.R("ObtenerInfoToken", new { cadena = new { valor = "Zeta" } }));
            Assert.Equal(0, (int)host.Op("TotalToken", new { fabricante = "Otro" })["result"]);
        }

        [Fact]
        public void LosObjetosVaciosTienenLosCamposQueLaPaginaRellena()
        {
            using Host host = new Host();
            // No library is loaded here, yet the templates come back with defaults: a null valor,
            // an empty list, and the five token fields in this order.
            Assert.Equal(JValue.CreateNull(), host.Op("ObjetoValor")["result"]["valor"]);
            Assert.Empty((JArray)host.Op("ObjetoInfoTokens")["result"]);
            Assert.Equal(new[] { "etiqueta", "fabricante", "flags", "modelo", "numeroserie" },
                ((JObject)host.Op("ObjetoInfoToken")["result"]).Properties().Select(p => p.Name));
            // The certificate template has 12 fields and the filter has 16.
            Assert.Equal(12, ((JObject)host.Op("ObjetoCertificado")["result"]).Count);
            JObject filtro = (JObject)host.Op("ObjetoFiltro")["result"];
            Assert.Equal(16, filtro.Count);
            Assert.False((bool)filtro["notasunto"]);
            Assert.Equal(0, (int)filtro["usodeclave"]);
        }
    }
}

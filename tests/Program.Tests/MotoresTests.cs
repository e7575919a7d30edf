using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Velmera.Diagnostics.Tests
{
    /// <summary>
    /// The public engines (knowledge base, security containers) and the rules the console
    /// rests on: SigV4 signing key, LDAP filter escaping, report JSON closing.
    /// </summary>
    public class MotoresTests
    {
        [Fact]
        public void BaseDeConocimiento_ConsultaPorClaveYFabricante()
        {
            Assert.Equal("VELMERA_KB_ACTIVE_V2", VelmeraEmbeddedKnowledgeEngine.Consultar("cis_benchmark"));
            Assert.Equal("", VelmeraEmbeddedKnowledgeEngine.Consultar("inexistente"));
            Assert.Contains("FORTINET", VelmeraEmbeddedKnowledgeEngine.BuscarOidVendor("fortinet"));
            Assert.Equal("", VelmeraEmbeddedKnowledgeEngine.BuscarOidVendor("juniper"));
            Assert.Equal(2, VelmeraEmbeddedKnowledgeEngine.TotalDocumentos);
            Assert.True(VelmeraEmbeddedKnowledgeEngine.EstaInicializado);
        }

        [Fact]
        public void Licencia_IdaYVueltaYRechazoDeAlteraciones()
        {
            byte[] sellado = VelmeraSecurityEngine.EncryptLicensePayload("inicio=2026-12-16T00:00:00Z");
            Assert.Equal("VELMERA-LIC-V1", Encoding.ASCII.GetString(sellado, 0, 14));
            Assert.Equal("inicio=2026-12-16T00:00:00Z", VelmeraSecurityEngine.DecryptPayload(sellado, true));

            foreach (int posicion in new[] { 14, 40, sellado.Length - 1 })
            {
                byte[] alterado = (byte[])sellado.Clone();
                alterado[posicion] ^= 0x80;
                Assert.Throws<CryptographicException>(() => VelmeraSecurityEngine.DecryptPayload(alterado, true));
            }
            Assert.Throws<CryptographicException>(() => VelmeraSecurityEngine.DecryptPayload(new byte[60], true));
        }

        [Fact]
        public void Reporte_ContenedorSelladoQueNadieAquiAbre()
        {
            byte[] a = VelmeraSecurityEngine.EncryptPayload("{\"x\": 1}");
            byte[] b = VelmeraSecurityEngine.EncryptPayload("{\"x\": 1}");
            Assert.Equal("VELMERA-SEC-V3", Encoding.ASCII.GetString(a, 0, 14));
            Assert.Equal(256, BitConverter.ToInt32(a, 14));
            Assert.Equal(14 + 4 + 256 + 16 + 16 + 32, a.Length);
            Assert.NotEqual(Apoyo.Sha256(a), Apoyo.Sha256(b));
            Assert.Throws<InvalidOperationException>(() => VelmeraSecurityEngine.DecryptPayload(a, false));

            string huella = VelmeraSecurityEngine.GetMachineFingerprint();
            Assert.Matches("^[0-9A-F]{24}$", huella);
            Assert.Equal(huella, VelmeraSecurityEngine.GetMachineFingerprint());
        }

        [Fact]
        public void ClaveDeFirmaAws_CoincideConElEjemploPublicadoDeSigV4()
        {
            // Ejemplo de derivación de clave de la documentación de AWS Signature Version 4.
            byte[] clave = (byte[])Apoyo.Llamar("GetSignatureKeyAws", "wJalrXUtnFEMI/K7MDENG+bPxRfiCYEXAMPLEKEY", "20120215", "us-east-1", "iam");
            Assert.Equal("f4780e2d9f65fa895f9c67b32ce1baf0b0d8a43505a000a1a9e090d414db404d", (string)Apoyo.Llamar("ToHexAws", clave));
        }

        [Fact]
        public void FiltroLdap_EscapaMetacaracteres()
        {
            Assert.Equal("a\\2ab\\28c\\29", Apoyo.Llamar("EscaparFiltroLdap", "a*b(c)"));
            Assert.Equal("x\\5cy\\00", Apoyo.Llamar("EscaparFiltroLdap", "x\\y\0"));
            Assert.Equal("", Apoyo.Llamar("EscaparFiltroLdap", ""));
        }

        [Fact]
        public void JsonDelReporte_QuitaLaComaFinal()
        {
            StringBuilder conComa = new StringBuilder("{\n  \"metadata\": {\n  },\n  \"red\": {\n  },\n");
            Apoyo.Llamar("CerrarJsonReporte", conComa);
            Assert.Equal("{\n  \"metadata\": {\n  },\n  \"red\": {\n  }\n" + "}" + Environment.NewLine, conComa.ToString());

            StringBuilder sinComa = new StringBuilder("{\n  \"bd\": {\n    \"a\": [1, 2]\n  }");
            Apoyo.Llamar("CerrarJsonReporte", sinComa);
            Assert.Equal("{\n  \"bd\": {\n    \"a\": [1, 2]\n  }}" + Environment.NewLine, sinComa.ToString());
        }
    }
}

/*
 * Command-line driver that creates one plugin, prints its version and its two URLs, then reads a
 * request from an XML file and runs the plugin operation named by the first argument, printing the
 * response. LeEnvio and Executa must agree on operation names: LeEnvio picks the wrapper type for
 * each name, and Executa casts the object back to that same type before calling the plugin.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace exemplo
{
    public class Programa
    {
        // dotnet run --project exemplo -- <operacao> <arquivo.xml> [url] [certificado.pfx senha]
        public static void Main(string[] args)
        {
            IPluginSolucao plugin = new plugins.plugin_issintegra();
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Console.WriteLine("Versao: " + versao);
            Console.WriteLine("Producao: " + producao);
            Console.WriteLine("Homologacao: " + homologacao);

            // A third argument overrides the URL; otherwise the second URL from RetornaURLs,
            // printed as Homologacao, is used.
            string url = args.Length > 2 ? args[2] : homologacao;
            // The certificate is loaded only when both a file path and its password are given, so
            // five or more arguments; otherwise the plugin gets null.
            X509Certificate2 certificado = args.Length > 4 ? X509CertificateLoader.LoadPkcs12FromFile(args[3], args[4]) : null;
            try
            {
                // LeEnvio is evaluated first because it is an argument, so an unknown operation
                // throws there and never reaches Executa. A missing first or second argument
                // throws IndexOutOfRangeException inside this try and is printed like any other
                // error.
                Console.WriteLine(Executa(plugin, args[0], LeEnvio(args[0], args[1]), url, certificado));
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public static object LeEnvio(string operacao, string arquivo)
        {
            switch (operacao)
            {
                case "EnviarLoteRps":
                case "EnviarLoteRpsSincrono":
                    return new BeltaroEnviarLoteRpsEnvio { EnviarLoteRpsEnvio = Le<EnviarLoteRpsEnvio>(arquivo) };
                case "ConsultarLoteRps":
                    return new BeltaroConsultarLoteRpsEnvio { ConsultarLoteRpsEnvio = Le<ConsultarLoteRpsEnvio>(arquivo) };
                case "ConsultarNfseRps":
                    return new BeltaroConsultarNfseRpsEnvio { ConsultarNfseRpsEnvio = Le<ConsultarNfseRpsEnvio>(arquivo) };
                case "ConsultarNfse":
                    return new BeltaroConsultarNfseEnvio { ConsultarNfseFaixaEnvio = Le<ConsultarNfseFaixaEnvio>(arquivo) };
                case "CancelarNfse":
                    return new BeltaroCancelarNfseEnvio { CancelarNfseEnvio = Le<CancelarNfseEnvio>(arquivo) };
                default:
                    throw new ArgumentException("Operação desconhecida: " + operacao);
            }
        }

        /// <summary>
        /// A wrapper of the wrong type would throw InvalidCastException. An operation with no case
        /// leaves the response empty.
        /// </summary>
        public static string Executa(IPluginSolucao plugin, string operacao, object envio, string url, X509Certificate2 certificado)
        {
            string resposta = "";
            switch (operacao)
            {
                case "EnviarLoteRps":
                    plugin.BeltaroEnviarLoteRps((BeltaroEnviarLoteRpsEnvio)envio, url, certificado, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    plugin.BeltaroEnviarLoteRpsSincrono((BeltaroEnviarLoteRpsEnvio)envio, url, certificado, 3, 5, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps((BeltaroConsultarLoteRpsEnvio)envio, url, certificado, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps((BeltaroConsultarNfseRpsEnvio)envio, url, certificado, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse((BeltaroConsultarNfseEnvio)envio, url, certificado, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse((BeltaroCancelarNfseEnvio)envio, url, certificado, ref resposta);
                    break;
            }
            return resposta;
        }

        /// <summary>
        /// XmlSerializer throws InvalidOperationException when the root element does not match T,
        /// and using closes the stream on both paths.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (Stream stream = File.OpenRead(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}

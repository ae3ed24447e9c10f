// Stand-in for the ISSIntegra web service of Eunápolis-BA (ABRASF 1.00 over SOAP), so that plugin_issintegra
// can run and be tested on this machine: it keeps the lotes and NFS-e it receives in memory and answers on
// the URL prefix it is given (default http://127.0.0.1:8085/).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace issintegra
{
    public class Servidor
    {
        static readonly XNamespace ns = "http://www.abrasf.org.br/nfse.xsd";
        static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";

        private class Nota
        {
            public string Numero, Cnpj, Rps, CodigoVerificacao, DataEmissao;
            public XElement InfRps;
            public bool Cancelada;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, List<Nota>> lotes = new Dictionary<string, List<Nota>>();
        private readonly List<Nota> notas = new List<Nota>();

        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://127.0.0.1:8085/";
            new Servidor(prefixo);
            Console.WriteLine("ISSIntegra (stand-in) atendendo em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }

        public Servidor(string prefixo)
        {
            listener.Prefixes.Add(prefixo);
            listener.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto = listener.GetContext();
                string texto;
                try
                {
                    texto = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Responde(new StreamReader(contexto.Request.InputStream).ReadToEnd()).ToString(SaveOptions.DisableFormatting);
                    contexto.Response.ContentType = "text/xml; charset=utf-8";
                }
                catch (Exception e)
                {
                    texto = e.Message;
                    contexto.Response.StatusCode = 500;
                }
                byte[] dados = Encoding.UTF8.GetBytes(texto);
                contexto.Response.OutputStream.Write(dados, 0, dados.Length);
                contexto.Response.Close();
            }
        }

        private XElement Responde(string corpo)
        {
            // o plugin envia o pedido com a sua própria declaração XML dentro do Body
            XDocument envelope = XDocument.Parse(Regex.Replace(corpo, @"<\?xml[^>]*\?>", ""), LoadOptions.PreserveWhitespace);
            XElement operacao = envelope.Root.Element(soap + "Body").Elements().First();
            XElement pedido = operacao.Elements().First();
            switch (operacao.Name.LocalName)
            {
                case "RecepcionarLoteRps":
                    return RecepcionarLoteRps(pedido);
                case "ConsultarLoteRps":
                    return ConsultarLoteRps(pedido);
                case "ConsultarNfsePorRps":
                    return ConsultarNfsePorRps(pedido);
                case "ConsultarNfse":
                    return ConsultarNfse(pedido);
                case "CancelarNfse":
                    return CancelarNfse(pedido);
                default:
                    throw new InvalidOperationException("Operação desconhecida: " + operacao.Name.LocalName);
            }
        }

        private XElement RecepcionarLoteRps(XElement pedido)
        {
            XElement lote = pedido.Element(ns + "LoteRps");
            string cnpj = (string)lote.Element(ns + "Cnpj");
            List<XElement> rps = lote.Element(ns + "ListaRps").Elements(ns + "Rps").Select(r => r.Element(ns + "InfRps")).ToList();

            List<XElement> erros = new List<XElement>();
            if (!AssinaturaValida(pedido))
                erros.Add(Mensagem("E01", "Assinatura do lote inválida.", "Assine o LoteRps com o certificado do prestador."));
            if ((int)lote.Element(ns + "QuantidadeRps") != rps.Count)
                erros.Add(Mensagem("E02", "QuantidadeRps difere do número de RPS do lote.", "Informe em QuantidadeRps o número de RPS enviados."));
            foreach (XElement r in rps.Where(r => notas.Any(n => n.Cnpj == cnpj && n.Rps == Chave(r.Element(ns + "IdentificacaoRps")))))
                erros.Add(Mensagem("E03", "RPS " + Chave(r.Element(ns + "IdentificacaoRps")) + " já recebido.", "Envie um RPS com outro número."));
            if (erros.Count > 0)
                return Resposta("EnviarLoteRpsResposta", new XElement(ns + "ListaMensagemRetorno", erros));

            string protocolo = (lotes.Count + 1).ToString();
            lotes[protocolo] = rps.Select(r => NovaNota(cnpj, r)).ToList();
            return Resposta("EnviarLoteRpsResposta",
                lote.Element(ns + "NumeroLote"),
                new XElement(ns + "DataRecebimento", DateTime.Now.ToString("yyyy-MM-dd")),
                new XElement(ns + "Protocolo", protocolo));
        }

        private XElement ConsultarLoteRps(XElement pedido)
        {
            List<Nota> lote;
            if (!lotes.TryGetValue((string)pedido.Element(ns + "Protocolo"), out lote) || lote[0].Cnpj != Cnpj(pedido))
                return Erro("ConsultarLoteRpsResposta", "E04", "Lote não encontrado para o protocolo e o prestador informados.", null);
            return Resposta("ConsultarLoteRpsResposta", new XElement(ns + "ListaNfse", lote.Select(CompNfse)));
        }

        private XElement ConsultarNfsePorRps(XElement pedido)
        {
            Nota nota = notas.FirstOrDefault(n => n.Cnpj == Cnpj(pedido) && n.Rps == Chave(pedido.Element(ns + "IdentificacaoRps")));
            if (nota == null)
                return Erro("ConsultarNfseRpsResposta", "E05", "Não há NFS-e para o RPS informado.", "Confira o RPS e o CNPJ do prestador.");
            return Resposta("ConsultarNfseRpsResposta", CompNfse(nota));
        }

        private XElement ConsultarNfse(XElement pedido)
        {
            Nota nota = notas.FirstOrDefault(n => n.Cnpj == Cnpj(pedido) && n.Numero == (string)pedido.Element(ns + "NumeroNfse"));
            if (nota == null)
                return Erro("ConsultarNfseResposta", "E06", "NFS-e não encontrada.", "Confira o número da NFS-e e o CNPJ do prestador.");
            return Resposta("ConsultarNfseResposta", new XElement(ns + "ListaNfse", CompNfse(nota)));
        }

        private XElement CancelarNfse(XElement pedido)
        {
            XElement identificacao = pedido.Element(ns + "Pedido").Element(ns + "InfPedidoCancelamento").Element(ns + "IdentificacaoNfse");
            Nota nota = notas.FirstOrDefault(n => n.Numero == (string)identificacao.Element(ns + "Numero") && n.Cnpj == (string)identificacao.Element(ns + "Cnpj"));
            if (!AssinaturaValida(pedido))
                return Erro("CancelarNfseResposta", "E01", "Assinatura do pedido de cancelamento inválida.", "Assine o InfPedidoCancelamento com o certificado do prestador.");
            if (nota == null || nota.Cancelada)
                return Erro("CancelarNfseResposta", "E07", nota == null ? "NFS-e não encontrada." : "NFS-e já cancelada.", nota == null ? "Confira o número da NFS-e e o CNPJ do prestador." : null);

            nota.Cancelada = true;
            XElement prestador = nota.InfRps.Element(ns + "Prestador");
            return Resposta("CancelarNfseResposta",
                new XElement(ns + "Sucesso", 1),
                new XElement(ns + "IdentificacaoNfse",
                    new XElement(ns + "Numero", nota.Numero),
                    prestador.Element(ns + "Cnpj"),
                    prestador.Element(ns + "InscricaoMunicipal"),
                    nota.InfRps.Element(ns + "Servico").Element(ns + "CodigoMunicipio")),
                new XElement(ns + "DataHora", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")));
        }

        private Nota NovaNota(string cnpj, XElement infRps)
        {
            Nota nota = new Nota();
            nota.Numero = DateTime.Now.Year + (notas.Count + 1).ToString("D11");
            nota.Cnpj = cnpj;
            nota.Rps = Chave(infRps.Element(ns + "IdentificacaoRps"));
            nota.InfRps = infRps;
            nota.DataEmissao = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            nota.CodigoVerificacao = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(nota.Numero + cnpj + infRps))).Substring(0, 9);
            notas.Add(nota);
            return nota;
        }

        private static XElement CompNfse(Nota nota)
        {
            XElement rps = nota.InfRps;
            XElement servico = rps.Element(ns + "Servico");
            return new XElement(ns + "CompNfse", new XElement(ns + "Nfse", new XElement(ns + "InfNfse",
                new XElement(ns + "Numero", nota.Numero),
                new XElement(ns + "CodigoVerificacao", nota.CodigoVerificacao),
                new XElement(ns + "DataEmissao", nota.DataEmissao),
                rps.Element(ns + "IdentificacaoRps"),
                new XElement(ns + "DataEmissaoRps", (string)rps.Element(ns + "DataEmissao")),
                rps.Element(ns + "NaturezaOperacao"),
                rps.Element(ns + "OptanteSimplesNacional"),
                rps.Element(ns + "IncentivadorCultural"),
                new XElement(ns + "Competencia", (string)rps.Element(ns + "DataEmissao")),
                servico,
                new XElement(ns + "PrestadorServico", new XElement(ns + "IdentificacaoPrestador", rps.Element(ns + "Prestador").Elements())),
                new XElement(ns + "TomadorServico", rps.Element(ns + "Tomador").Elements()),
                new XElement(ns + "OrgaoGerador", servico.Element(ns + "CodigoMunicipio"), new XElement(ns + "Uf", "BA")))));
        }

        private static bool AssinaturaValida(XElement pedido)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(pedido.ToString(SaveOptions.DisableFormatting));
            XmlNodeList assinaturas = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (assinaturas.Count == 0)
                return true;
            SignedXml assinatura = new SignedXml(doc);
            assinatura.LoadXml((XmlElement)assinaturas[0]);
            return assinatura.CheckSignature();
        }

        private static string Chave(XElement identificacaoRps)
        {
            return string.Join("/", identificacaoRps.Elements().Select(e => e.Value));
        }

        private static string Cnpj(XElement pedido)
        {
            return (string)pedido.Element(ns + "Prestador").Element(ns + "Cnpj");
        }

        private static XElement Mensagem(string codigo, string mensagem, string correcao)
        {
            return new XElement(ns + "MensagemRetorno", new XElement(ns + "Codigo", codigo), new XElement(ns + "Mensagem", mensagem), correcao == null ? null : new XElement(ns + "Correcao", correcao));
        }

        private static XElement Erro(string resposta, string codigo, string mensagem, string correcao)
        {
            return Resposta(resposta, new XElement(ns + "ListaMensagemRetorno", Mensagem(codigo, mensagem, correcao)));
        }

        private static XElement Resposta(string nome, params object[] conteudo)
        {
            return new XElement(ns + nome, new XAttribute(XNamespace.Xmlns + "ii", ns), conteudo);
        }
    }
}

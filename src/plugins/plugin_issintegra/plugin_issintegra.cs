/*
 * Sends NFS-e requests held in the shared nfsetipos model to the provider as nfse_issintegra XML
 * over SOAP, and rewrites the replies as XML strings in the shared response shape. Each
 * implemented Beltaro operation follows the same path: a Converte method builds the provider
 * request, XmlSerializer writes it as UTF-8 text, and the text is loaded into an XmlDocument. The
 * lot and cancellation requests are then handed to AssinadorXml when a certificate exists, and
 * every request is checked by ValidadorXml against nfse_issintegra.xsd and posted by Transmite.
 * Each reply has its "ii:" prefixes removed and is read with GetElementsByTagName, and the
 * response is built by string concatenation.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using System.Xml;
using nfse_issintegra;
using nfsetipos;
using nfsecomum;
using System.Security.Cryptography.X509Certificates;
using Funcoes;

namespace plugins
{
    public class plugin_issintegra : IPluginSolucao
    {
        /// <summary>
        /// Short version string handed back by Versao. The longer VERSAO below is only appended to
        /// the log line that each operation writes on entry.
        /// </summary>
        const string VERSAONOVA = "5";
        const string VERSAO = "v5 10/07/2025";
        /// <summary>
        /// Target namespace given to ValidadorXml.ValidaXML together with nfse_issintegra.xsd in
        /// every operation, and bound to the ns prefix for the XPath lookup in
        /// BeltaroConsultarNfse. The response strings repeat the same URI literally, so changing it
        /// here does not change them.
        /// </summary>
        const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        const string CABECALHO = "<cabecalho versao=\"1.00\"><versaoDados>1.00</versaoDados></cabecalho>";
        /// <summary>
        /// Only instance state of the class. ConverteEnviarLoteRpsResposta overwrites it with the
        /// text of each Protocolo item it meets, so when there are several the last one wins, and
        /// the value persists across calls on the same instance.
        /// </summary>
        private string protocolo;

        #region IPluginSolucao Members

        /// <summary>
        /// Reports VERSAONOVA through the ref parameter and discards whatever value the caller
        /// passed in.
        /// </summary>
        public void Versao(ref string versao)
        {
            // Retorna a versão do plugin
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Both URLs are fixed in code. The caller chooses which one to pass as url to the
        /// operations below, and Transmite also reuses that url as the namespace of the SOAP api
        /// prefix.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            // Retorna as URLs de produção e homologação do provedor
            producao = "https://eunapolis-ba.issintegra.com.br/webservices/abrasf/api";
            homologacao = "https://eunapolis-ba.treino-issintegra.com.br/webservices/abrasf/api";
        }

        /// <summary>
        /// Returns true only when SslPolicyErrors is None, so it accepts exactly what the default
        /// chain and name checks accept; the only added behaviour is logging the certificate name.
        /// Its parameters match the shape of RemoteCertificateValidationCallback.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Valida o certificado digital
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends a lot of RPS and returns either the lot number, receipt date and protocol, or the
        /// reply's own content. Order matters: signing comes before ValidaXML and before OuterXml
        /// is taken, because Transmite receives that string, and the "ii:" prefixes must be
        /// stripped before the unprefixed tag lookups. Exceptions from conversion, signing,
        /// validation, transport or reply parsing are not caught here and reach the caller.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_issintegra BeltaroEnviarLoteRps " + VERSAO);

            // Converte o envio em uma estrutura compatível com o padrão
            nfse_issintegra.EnviarLoteRpsEnvio nota = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio);

            // The 512000 is only the initial capacity; a MemoryStream grows past it, so large lots
            // still serialize. The Seek back to 0 is required because Serialize leaves the
            // position at the end, and Read would otherwise return nothing.
            Stream stream = new MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(nfse_issintegra.EnviarLoteRpsEnvio));
            serializer.Serialize(stream, nota);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] dados = new byte[stream.Length];
            stream.Read(dados, 0, (int)stream.Length);
            stream.Close();
            // XmlSerializer writes UTF-8 to a stream by default, so decoding as UTF-8 gives back
            // the same text. LoadXml below needs the text in this string form.
            string xmlEnvio = Encoding.UTF8.GetString(dados);
            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlEnvio);
            // Signing is skipped when no certificate is given, and the unsigned document still
            // goes on to validation and transmission. The "LoteRps" element name and "Id"
            // attribute name given to AssinadorXml.AssinaXML match the Id that
            // ConverteEnviarLoteRpsEnvio builds as "Lote" plus the original Id. doc is passed by
            // ref, so whatever document that call leaves is the one used from here on.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
            }

            // Taken after the signing step in both cases, so the transmitted text is exactly the
            // document that ValidaXML checks next.
            xmlEnvio = doc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + xmlEnvio);

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_issintegra.xsd", doc);

            string ret = Transmite(url, certificado, "RecepcionarLoteRps", xmlEnvio);
            // Removing the literal "ii:" turns the provider's prefixed tags into bare names. The
            // GetElementsByTagName(name) calls below need this, because that overload matches the
            // full qualified name. The replacement also affects any text content that contains
            // "ii:".
            ret = ret.Replace("ii:", "");
            Log.WriteLine("RESPOSTA\r\n" + ret);

            doc = new XmlDocument();
            doc.LoadXml(ret);

            // Each lookup searches the whole reply, SOAP envelope included, and only the first
            // match of each name is used.
            XmlNodeList Numero = doc.GetElementsByTagName("NumeroLote");
            XmlNodeList DataRecebimento = doc.GetElementsByTagName("DataRecebimento");
            XmlNodeList Protocolo = doc.GetElementsByTagName("Protocolo");

            // GetElementsByTagName returns an empty list rather than null, so Count decides the
            // branch. When a Protocolo is present, NumeroLote and DataRecebimento are required
            // too: if either is missing, its [0] is null and InnerText throws out of the method.
            if (Protocolo != null && Protocolo.Count > 0)
            {
                // DataRecebimento gets a fixed midnight time appended, so a date-only value such
                // as yyyy-MM-dd becomes yyyy-MM-ddT00:00:00.
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<NumeroLote>" + Numero[0].InnerText + "</NumeroLote>" +
                    "<DataRecebimento>" + DataRecebimento[0].InnerText + "T00:00:00</DataRecebimento>" +
                    "<Protocolo>" + Protocolo[0].InnerText + "</Protocolo>" +
                    "</EnviarLoteRpsResposta>";
            }
            else
            {
                // Without a Protocolo, the children of the reply's second top-level node are
                // copied unchanged. FirstChild is taken to be the XML declaration and NextSibling
                // the root element. A reply without a declaration has no second top-level node, so
                // NextSibling is null and InnerXml throws.
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    doc.FirstChild.NextSibling.InnerXml +
                    "</EnviarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Synchronous lot sending is not offered here. The method logs, hands the operation name
        /// to Rotinas.OperacaoNaoImplementada, sends nothing and never assigns resposta.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_issintegra BeltaroEnviarLoteRpsSincrono " + VERSAO);

            // Método não implementado - Operação não suportada
            Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Queries a lot by protocol. The reply becomes one of three shapes: a single NFS-e with
        /// Situacao 4, a message list with Situacao 3, or a fixed still-processing message with
        /// Situacao 2. Missing elements and parse errors while reading the reply fall to an E97
        /// entry, while failures in conversion, validation or Transmite propagate to the caller.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_issintegra BeltaroConsultarLoteRps " + VERSAO);

            // Converte para estrutura do provedor
            nfse_issintegra.ConsultarLoteRpsEnvio nota = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);
            Stream stream = new MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(nfse_issintegra.ConsultarLoteRpsEnvio));
            serializer.Serialize(stream, nota);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] dados = new byte[stream.Length];
            stream.Read(dados, 0, (int)stream.Length);
            stream.Close();
            string xml = Encoding.UTF8.GetString(dados);
            Log.WriteLine("ENVIO convertido\r\n" + xml);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // The query is validated but not signed, even when a certificate is supplied. The
            // certificate is still passed to Transmite, which attaches it to https requests.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_issintegra.xsd", doc);

            string ret = Transmite(url, certificado, "ConsultarLoteRps", xml);

            ret = ret.Replace("ii:", "");
            Log.WriteLine("RESPOSTA\r\n" + ret);
            // The try covers only parsing and reading the reply; the Transmite call above is
            // outside it.
            try
            {
                XmlDocument doc2 = new XmlDocument();
                doc2.LoadXml(ret);

                // Numero appears for both the NFS-e and its RPS. In document order the first is
                // used as the NFS-e number and the second as the RPS number, so a reply with a
                // single Numero makes numero[1] null, and the catch below builds the E97 reply.
                XmlNodeList numero = doc2.GetElementsByTagName("Numero");
                XmlNodeList DataEmissao = doc2.GetElementsByTagName("DataEmissao");
                XmlNodeList CodigoVerificacao = doc2.GetElementsByTagName("CodigoVerificacao");
                XmlNodeList Serie = doc2.GetElementsByTagName("Serie");
                XmlNodeList Tipo = doc2.GetElementsByTagName("Tipo");

                if (numero != null && numero.Count > 0)
                {
                    string numNota = numero[0].InnerText;
                    // The prestador's CpfCnpj.Item from the request is the key for
                    // CarregaParamNumeroNotaPrefeitura. When that returns false, the number goes
                    // through FunGenericas.retornaNumeroNfse before being written; otherwise the
                    // reply's number is kept as is.
                    if (!FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item))
                        numNota = FunGenericas.retornaNumeroNfse(numNota);

                    // DataEmissao fills the NFS-e date, the RPS date and Competencia alike, and
                    // Serie, Tipo and CodigoVerificacao must each be present or the [0] access
                    // throws into the catch. The RPS Status is written as 0 here, while
                    // BeltaroConsultarNfseRps writes 1.
                    resposta =
                    "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"nfse.xsd\"><Situacao>4</Situacao><ListaNfse>\n" +
                    "<CompNfse><Nfse><InfNfse><Numero>" + numNota + "</Numero><CodigoVerificacao>" + CodigoVerificacao[0].InnerText +
                    "</CodigoVerificacao><DataEmissao>" + DataEmissao[0].InnerText +
                    "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + numero[1].InnerText +
                    "</Numero><Serie>" + Serie[0].InnerText + "</Serie><Tipo>" + Tipo[0].InnerText +
                    "</Tipo></IdentificacaoRps><DataEmissao>" + DataEmissao[0].InnerText +
                    "</DataEmissao> <Status>0</Status></Rps><Competencia>" + DataEmissao[0].InnerText +
                    "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
                }
                else
                {
                    string mensagem = "";
                    // The "*" namespace form matches MensagemRetorno by local name in any
                    // namespace, so elements under prefixes other than ii: are still found.
                    XmlNodeList responsetemp = doc2.GetElementsByTagName("MensagemRetorno", "*");
                    string situacao = "";
                    // A reply with no number and no messages is read as a lot still being
                    // processed: Situacao 2 with code E99 tells the caller to query again later.
                    if (responsetemp.Count == 0)
                    {
                        situacao = "2";
                        mensagem = "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>Nota em Processamento (Por favor, tente novamente mais tarde).</Mensagem><Correcao>Realizar operação ConsultaLote</Correcao></MensagemRetorno>";
                    }
                    else
                    {
                        situacao = "3";
                        // Children are read by position as code, message and correction; LoadXml
                        // drops whitespace-only text by default, so these are the element
                        // children. A missing third child makes Item(2) null and leaves Correcao
                        // empty, while a missing first or second child throws into the catch.
                        foreach (XmlNode nodo in responsetemp)
                        {
                            mensagem += "<MensagemRetorno><Codigo>" + nodo.ChildNodes.Item(0).InnerText +
                                "</Codigo><Mensagem>" + nodo.ChildNodes.Item(1).InnerText +
                                "</Mensagem><Correcao>" + nodo.ChildNodes.Item(2)?.InnerText + "</Correcao></MensagemRetorno>";
                        }
                    }

                    // Situacao is 3 when the reply carried messages and 2 when it carried neither
                    // a number nor messages.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<Situacao>" + situacao + "</Situacao><ListaMensagemRetorno>" + mensagem + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
            }
            catch (Exception e)
            {
                // The exception message becomes the Mensagem text under code E97, and this shape
                // writes no Situacao element.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                    + "<ListaMensagemRetorno>"
                    + "<MensagemRetorno><Codigo>E97</Codigo>"
                    + "<Mensagem>" + e.Message + "</Mensagem>"
                    + "</MensagemRetorno>"
                    + "</ListaMensagemRetorno>"
                    + "</ConsultarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Queries one NFS-e by its RPS identification, using the same path as the lot query and
        /// likewise without signing. On success a single CompNfse is returned with the RPS Tipo and
        /// Status fixed at 1. Otherwise a message list is built, and any exception while reading
        /// the reply becomes a fixed E99 entry that points to the log.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_issintegra BeltaroConsultarNfseRps " + VERSAO);

            // Converte para estrutura do provedor
            nfse_issintegra.ConsultarNfseRpsEnvio nota = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);

            Stream stream = new MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(nfse_issintegra.ConsultarNfseRpsEnvio));
            serializer.Serialize(stream, nota);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] dados = new byte[stream.Length];
            stream.Read(dados, 0, (int)stream.Length);
            stream.Close();
            string xml = Encoding.UTF8.GetString(dados);
            Log.WriteLine("ENVIO convertido\r\n" + xml);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_issintegra.xsd", doc);

            string ret = Transmite(url, certificado, "ConsultarNfsePorRps", xml);

            ret = ret.Replace("ii:", "");
            Log.WriteLine("RESPOSTA\r\n" + ret);
            try
            {
                // LoadXml replaces the request content held in doc, so the request is no longer
                // available from this point on.
                doc.LoadXml(ret);

                // Every lookup here uses the "*" namespace form, matching by local name whatever
                // prefix remains after the "ii:" replacement.
                XmlNodeList DataEmissaoNFSe = doc.GetElementsByTagName("DataEmissao", "*");
                XmlNodeList Numero = doc.GetElementsByTagName("Numero", "*");
                XmlNodeList Serie = doc.GetElementsByTagName("Serie", "*");
                XmlNodeList CodigoVerificacao = doc.GetElementsByTagName("CodigoVerificacao", "*");
                string mensagem = "";

                // As in the lot query, the first Numero is the NFS-e number and the second the RPS
                // number. The RPS Serie is taken from the reply, while Tipo is written as 1
                // regardless of what was sent.
                if (Numero != null && Numero.Count > 0)
                {
                    string numNota = Numero[0].InnerText;
                    // This is the same numbering step as in the lot query, keyed by the prestador
                    // of this request.
                    if (!FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item))
                        numNota = FunGenericas.retornaNumeroNfse(numNota);

                    resposta =
                        "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>" + numNota +
                        "</Numero><CodigoVerificacao>" + CodigoVerificacao[0].InnerText +
                        "</CodigoVerificacao><DataEmissao>" + DataEmissaoNFSe[0].InnerText +
                        "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + Numero[1].InnerText +
                        "</Numero><Serie>" + Serie[0].InnerText +
                        "</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + DataEmissaoNFSe[0].InnerText +
                        "</DataEmissao><Status>1</Status></Rps><Competencia>" + DataEmissaoNFSe[0].InnerText +
                        "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";
                }
                else
                {
                    if (Numero == null || Numero.Count == 0)
                    {
                        // When there is no MensagemRetorno at all, an E999 entry saying the reply
                        // was empty starts the list. Any Codigo and Mensagem elements found
                        // elsewhere are still appended after it.
                        XmlNodeList response = doc.GetElementsByTagName("MensagemRetorno", "*");
                        if (response.Count == 0)
                        {
                            mensagem = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem><Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>";
                        }
                        XmlNodeList codigo = doc.GetElementsByTagName("Codigo", "*");
                        XmlNodeList menssagem = doc.GetElementsByTagName("Mensagem", "*");
                        // The i-th Codigo is paired with the i-th Mensagem across the whole
                        // document, so the two lists must line up. With fewer Mensagem elements,
                        // menssagem[i] is null, InnerText throws, and the catch produces the E99
                        // reply instead. These entries carry no Correcao.
                        for (int i = 0; i < codigo.Count; i++)
                        {
                            mensagem += "<MensagemRetorno><Codigo>" + codigo[i].InnerText +
                                "</Codigo><Mensagem>" + menssagem[i].InnerText +
                                "</Mensagem></MensagemRetorno>";
                            // Logs the list accumulated so far, so with three codes the third log
                            // line holds all three entries.
                            Log.WriteLine("RESP " + mensagem);
                        }
                    }
                    else
                    {
                        mensagem = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Lote ainda não processado.</Mensagem><Correcao>Realize a Consulta do Lote mais tarde!</Correcao></MensagemRetorno>";
                    }

                    resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<ListaMensagemRetorno>" + mensagem + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch (Exception e)
            {
                // Only the exception message goes to the log; the caller gets the fixed E99 text,
                // which tells them to check that log.
                Log.WriteLine("Nota com erro 2: catch " + e.Message);

                resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                       "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_issintegra</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno>" +
                       "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
        }

        /// <summary>
        /// Queries an NFS-e by number. The shared request carries a range, but only its initial
        /// number reaches the provider. On success one CompNfse is built inside ListaNfse with
        /// formatted dates; otherwise montaMensagemRetorno turns the reply's messages into the
        /// list, and exceptions while reading the reply become an E99 entry.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_issintegra BeltaroConsultarNfse " + VERSAO);

            // Converte para estrutura do provedor
            nfse_issintegra.ConsultarNfseEnvio nota = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);

            Stream stream = new MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(nfse_issintegra.ConsultarNfseEnvio));
            serializer.Serialize(stream, nota);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] dados = new byte[stream.Length];
            stream.Read(dados, 0, (int)stream.Length);
            stream.Close();
            string xml = Encoding.UTF8.GetString(dados);
            Log.WriteLine("ENVIO convertido\r\n" + xml);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_issintegra.xsd", doc);

            string ret = Transmite(url, certificado, "ConsultarNfse", xml);

            ret = ret.Replace("ii:", "");
            Log.WriteLine("RESPOSTA\r\n" + ret);
            try
            {
                XmlDocument doc2 = new XmlDocument();
                doc2.LoadXml(ret);

                // These lookups read doc2, which holds the reply; doc still holds the serialized
                // request.
                XmlNodeList CompNfse = doc2.GetElementsByTagName("CompNfse", "*");
                XmlNodeList DataEmissao = doc2.GetElementsByTagName("DataEmissao", "*");
                XmlNodeList numero = doc2.GetElementsByTagName("Numero", "*");
                XmlNodeList CodigoVerificacao = doc2.GetElementsByTagName("CodigoVerificacao", "*");
                XmlNodeList Serie = doc2.GetElementsByTagName("Serie", "*");
                // Adiciona o namespace ao XmlNamespaceManager
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("ns", NAMESPACE);

                // This XPath runs on doc, the request document, with the ns prefix bound to
                // NAMESPACE. It finds a value only if the serialized request has
                // IdentificacaoRps/Numero in that namespace. When it returns null, numerorps falls
                // back to the second Numero of the reply.
                XmlNode identificacaoRpsNumero = doc.SelectSingleNode("//ns:IdentificacaoRps/ns:Numero", nsmgr);
                // An empty CompNfse element counts as no result and goes to the message branch, as
                // does a reply without any CompNfse.
                if (CompNfse.Count > 0 && CompNfse != null && CompNfse[0].InnerText != "")
                {
                    // With no match in the request and a reply whose Numero elements hold the
                    // NFS-e number and then the RPS number, numerorps takes that second value. A
                    // reply with a single Numero makes numero[1] null, and the catch answers E99.
                    string numerorps = identificacaoRpsNumero != null ? identificacaoRpsNumero.InnerText : numero[1].InnerText;
                    // The NFS-e number is written as received, without the
                    // CarregaParamNumeroNotaPrefeitura step used by the other queries. Both
                    // DataEmissao fields pass through FormataData, while Competencia keeps the raw
                    // reply text.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<ListaNfse>" +
                        "<CompNfse>" +
                        "<Nfse>" +
                        "<InfNfse>" +
                        "<Numero>" + numero[0].InnerText + "</Numero>" +
                        "<CodigoVerificacao>" + CodigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
                        "<DataEmissao>" + FormataData(DataEmissao[0].InnerText) + "</DataEmissao>" +
                        "<DeclaracaoPrestacaoServico>" +
                        "<InfDeclaracaoPrestacaoServico>" +
                        "<Rps>" +
                        "<IdentificacaoRps>" +
                        "<Numero>" + numerorps + "</Numero>" +
                        "<Serie>" + Serie[0].InnerText + "</Serie>" +
                        "<Tipo>1</Tipo>" +
                        "</IdentificacaoRps>" +
                        "<DataEmissao>" + FormataData(DataEmissao[0].InnerText) + "</DataEmissao>" +
                        "<Status>1</Status>" +
                        "</Rps>" +
                        "<Competencia>" + DataEmissao[0].InnerText + "</Competencia>" +
                        "</InfDeclaracaoPrestacaoServico>" +
                        "</DeclaracaoPrestacaoServico>" +
                        "</InfNfse>" +
                        "</Nfse>" +
                        "</CompNfse>" +
                        "</ListaNfse>" +
                        "</ConsultarNfseFaixaResposta>";
                }

                else
                {
                    // ret is reused: it is replaced by the MensagemRetorno entries that
                    // montaMensagemRetorno builds from the reply, or by its not-found entry when
                    // the reply has none.
                    ret = montaMensagemRetorno(ret, "");
                    resposta =
                    "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + ret +
                    "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
            }
            catch (Exception e)
            {
                // Here the exception message goes into Correcao under a fixed E99 Mensagem,
                // whereas the lot query puts it in Mensagem.
                resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                    + "<ListaMensagemRetorno>"
                    + "<MensagemRetorno><Codigo>E99</Codigo>"
                    + "<Mensagem>Erro de exceção no plugin_issintegra</Mensagem>"
                    + "<Correcao>" + e.Message + "</Correcao></MensagemRetorno>"
                    + "</ListaMensagemRetorno>"
                    + "</ConsultarNfseFaixaResposta>";
            }
        }

        /// <summary>
        /// Cancels an NFS-e. When a certificate exists, the pedido goes to AssinadorXml with
        /// "InfPedidoCancelamento" and "Id"; it is then validated and sent. Success is recognised
        /// only by a Sucesso element whose text is exactly "1", and any exception while reading the
        /// reply becomes an E99 entry.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_issintegra BeltaroCancelarNfse " + VERSAO);

            // Converte para estrutura do provedor
            nfse_issintegra.CancelarNfseEnvio nota = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);

            Stream stream = new MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(nfse_issintegra.CancelarNfseEnvio));
            serializer.Serialize(stream, nota);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] dados = new byte[stream.Length];
            stream.Read(dados, 0, (int)stream.Length);
            stream.Close();
            string xml = Encoding.UTF8.GetString(dados);
            Log.WriteLine("ENVIO convertido\r\n" + xml);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // Without a certificate, xml keeps the serializer output and doc is unchanged, so the
            // validated document and the sent text match either way.
            if (certificado != null)
            {
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref doc);
                xml = doc.OuterXml;
            }

            Log.WriteLine("ENVIO assinado\r\n" + xml);
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_issintegra.xsd", doc);

            string ret = Transmite(url, certificado, "CancelarNfse", xml);
            ret = ret.Replace("ii:", "");
            Log.WriteLine("RESPOSTA\r\n" + ret);
            try
            {
                // doc is reused for the reply, so the pedido it held is replaced here.
                doc.LoadXml(ret);

                // Sucesso
                XmlNodeList Sucesso = doc.GetElementsByTagName("Sucesso", "*");
                XmlNodeList Numero = doc.GetElementsByTagName("Numero", "*");
                XmlNodeList cnpj = doc.GetElementsByTagName("Cnpj", "*");
                XmlNodeList im = doc.GetElementsByTagName("InscricaoMunicipal", "*");
                // CodigoMunicipio and DataHora use the single-argument form, which matches the
                // qualified name. They are therefore found only as unprefixed tags, that is after
                // the "ii:" replacement, while the other lookups match any prefix.
                XmlNodeList CodigoMunicipio = doc.GetElementsByTagName("CodigoMunicipio");
                XmlNodeList DataHora = doc.GetElementsByTagName("DataHora");

                // Any Sucesso text other than "1", including "true", or no Sucesso at all, is
                // handled as an error reply.
                if (Sucesso.Count > 0 && Sucesso[0].InnerText == "1")
                {
                    // Numero, Cnpj, InscricaoMunicipal, CodigoMunicipio and DataHora must all be
                    // in the reply, or the [0] access throws and the catch returns E99. The number
                    // goes through the same CarregaParamNumeroNotaPrefeitura and retornaNumeroNfse
                    // step as the queries, keyed by the CpfCnpj of the cancelled NFS-e.
                    string numNota = Numero[0].InnerText;
                    if (!FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item))
                        numNota = FunGenericas.retornaNumeroNfse(numNota);

                    // The identifier is always written as Cnpj, and the NfseCancelamento version
                    // is fixed at 2.00, whatever the request or reply held.
                    resposta = "<?xml version=\"1.0\" ?>" +
                    "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<RetCancelamento>" +
                    "<NfseCancelamento versao=\"2.00\">" +
                    "<Confirmacao>" +
                    "<Pedido>" +
                    "<InfPedidoCancelamento>" +
                    "<IdentificacaoNfse>" +
                    "<Numero>" + numNota + "</Numero>" +
                    "<CpfCnpj>" +
                    "<Cnpj>" + cnpj[0].InnerText + "</Cnpj>" +
                    "</CpfCnpj>" +
                    "<InscricaoMunicipal>" + im[0].InnerText +
                    "</InscricaoMunicipal>" +
                    "<CodigoMunicipio>" + CodigoMunicipio[0].InnerText + "</CodigoMunicipio>" +
                    "</IdentificacaoNfse>" +
                    "</InfPedidoCancelamento>" +
                    "</Pedido>" +
                    "<DataHora>" + DataHora[0].InnerText + "</DataHora>" +
                    "</Confirmacao>" +
                    "</NfseCancelamento>" +
                    "</RetCancelamento>" +
                    "</CancelarNfseResposta>";
                }
                // Erro
                else
                {
                    // Uses the same positional reading as the lot query: code, message, then an
                    // optional correction. An error reply without any MensagemRetorno yields an
                    // empty ListaMensagemRetorno.
                    XmlNodeList response = doc.GetElementsByTagName("MensagemRetorno", "*");
                    ret = "";
                    foreach (XmlNode n in response)
                    {
                        ret += "<MensagemRetorno><Codigo>" + n.ChildNodes.Item(0).InnerText +
                            "</Codigo><Mensagem>" + n.ChildNodes.Item(1).InnerText +
                            "</Mensagem><Correcao>" + n.ChildNodes.Item(2)?.InnerText + "</Correcao></MensagemRetorno>";
                    }

                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + ret +
                    "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
            catch (Exception e)
            {
                Log.WriteLine("Nota com erro 2: catch: " + e.Message);

                // The exception text goes into Correcao under a fixed E99 Mensagem.
                resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                   "<MensagemRetorno><Codigo>E99</Codigo>" +
                   "<Mensagem>Erro de exceção no plugin_issintegra</Mensagem>" +
                   "<Correcao>" + e.Message + "</Correcao></MensagemRetorno>"
                   + "</ListaMensagemRetorno></CancelarNfseResposta>";
            }
        }

        #endregion

        /// <summary>
        /// Maps the shared lot into the provider's LoteRps. Ids get the prefixes "Lote" and "Rps",
        /// so an original Id of "12" becomes "Lote12" and "Rps12", and the prestador's CpfCnpj.Item
        /// always goes into Cnpj. Derived amounts are computed here rather than copied. A null
        /// along a required source path such as LoteRps, CpfCnpj, Servico, Valores or Tomador
        /// throws NullReferenceException.
        /// </summary>
        private nfse_issintegra.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig)
        {
            nfse_issintegra.EnviarLoteRpsEnvio dest = new nfse_issintegra.EnviarLoteRpsEnvio();

            dest.LoteRps = new nfse_issintegra.tcLoteRps();
            dest.LoteRps.versao = "1.00";
            dest.LoteRps.Id = "Lote" + orig.LoteRps.Id;
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            dest.LoteRps.Cnpj = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            // QuantidadeRps sets both the array size and the loop bound. orig.LoteRps.ListaRps
            // therefore needs at least that many entries, or the loop throws
            // IndexOutOfRangeException. Entries beyond the count are not converted, and a count of
            // zero gives an empty list.
            dest.LoteRps.ListaRps = new nfse_issintegra.tcRps[dest.LoteRps.QuantidadeRps];
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_issintegra.tcRps();
                dest.LoteRps.ListaRps[i].InfRps = new nfse_issintegra.tcInfRps();
                nfse_issintegra.tcInfRps infRpsDest = dest.LoteRps.ListaRps[i].InfRps;
                // In the shared model the RPS data sits under InfDeclaracaoPrestacaoServico, but
                // in the provider model it sits directly under InfRps, so Rps and its declaration
                // are read from two levels of the same source.
                nfsetipos.tcInfRps infRpsOrig = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico infDeclOrig = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                infRpsDest.Servico = new nfse_issintegra.tcDadosServico();
                nfse_issintegra.tcDadosServico servicoDest = infRpsDest.Servico;
                nfsetipos.tcDadosServico servicoOrig = infDeclOrig.Servico;
                infRpsDest.Id = "Rps" + infRpsOrig.Id;
                infRpsDest.IdentificacaoRps = new nfse_issintegra.tcIdentificacaoRps();
                infRpsDest.IdentificacaoRps.Numero = infRpsOrig.IdentificacaoRps.Numero;
                infRpsDest.IdentificacaoRps.Serie = infRpsOrig.IdentificacaoRps.Serie;
                infRpsDest.IdentificacaoRps.Tipo = infRpsOrig.IdentificacaoRps.Tipo;
                infRpsDest.DataEmissao = infRpsOrig.DataEmissao;
                // Maps ExigibilidadeISS to NaturezaOperacao: 1 and 4 give 1, 2 and 3 give 3, 5
                // gives 4, 6 gives 5, and 7 gives 6. Any other value matches no case and leaves
                // NaturezaOperacao at the value the new tcInfRps started with.
                switch (servicoOrig.ExigibilidadeISS)
                {
                    case 1:
                    case 4:
                        infRpsDest.NaturezaOperacao = 1;
                        break;
                    case 2:
                    case 3:
                        infRpsDest.NaturezaOperacao = 3;
                        break;
                    case 5:
                        infRpsDest.NaturezaOperacao = 4;
                        break;
                    case 6:
                        infRpsDest.NaturezaOperacao = 5;
                        break;
                    case 7:
                        infRpsDest.NaturezaOperacao = 6;
                        break;
                }
                infRpsDest.RegimeEspecialTributacaoSpecified = infDeclOrig.RegimeEspecialTributacaoSpecified;
                infRpsDest.RegimeEspecialTributacao = infDeclOrig.RegimeEspecialTributacao;
                infRpsDest.OptanteSimplesNacional = infDeclOrig.OptanteSimplesNacional;
                // The shared IncentivoFiscal value is written into the provider's
                // IncentivadorCultural.
                infRpsDest.IncentivadorCultural = infDeclOrig.IncentivoFiscal;
                infRpsDest.Status = infRpsOrig.Status;
                // RpsSubstituido is copied only when present; otherwise the destination's stays
                // null.
                if (infRpsOrig.RpsSubstituido != null)
                {
                    infRpsDest.RpsSubstituido = new nfse_issintegra.tcIdentificacaoRps();
                    infRpsDest.RpsSubstituido.Numero = infRpsOrig.RpsSubstituido.Numero;
                    infRpsDest.RpsSubstituido.Serie = infRpsOrig.RpsSubstituido.Serie;
                    infRpsDest.RpsSubstituido.Tipo = infRpsOrig.RpsSubstituido.Tipo;
                }

                servicoDest.Valores = new nfse_issintegra.tcValores();
                nfse_issintegra.tcValores valoresDest = servicoDest.Valores;
                nfsetipos.tcValoresDeclaracaoServico valoresOrig = servicoOrig.Valores;
                valoresDest.ValorServicos = valoresOrig.ValorServicos;
                valoresDest.ValorDeducoes = valoresOrig.ValorDeducoes;
                valoresDest.ValorDeducoesSpecified = valoresOrig.ValorDeducoesSpecified;
                valoresDest.ValorPis = valoresOrig.ValorPis;
                valoresDest.ValorPisSpecified = valoresOrig.ValorPisSpecified;
                valoresDest.ValorCofins = valoresOrig.ValorCofins;
                valoresDest.ValorCofinsSpecified = valoresOrig.ValorCofinsSpecified;
                valoresDest.ValorInss = valoresOrig.ValorInss;
                valoresDest.ValorInssSpecified = valoresOrig.ValorInssSpecified;
                valoresDest.ValorIr = valoresOrig.ValorIr;
                valoresDest.ValorIrSpecified = valoresOrig.ValorIrSpecified;
                valoresDest.ValorCsll = valoresOrig.ValorCsll;
                valoresDest.ValorCsllSpecified = valoresOrig.ValorCsllSpecified;
                // IssRetido lives on Servico in the shared model but on Valores in the provider
                // model.
                servicoDest.Valores.IssRetido = servicoOrig.IssRetido;
                // ValorIss must be set before the IssRetido check below, which copies
                // valoresDest.ValorIss into ValorIssRetido. Moving this assignment after that
                // block would retain the default value instead.
                valoresDest.ValorIss = valoresOrig.ValorIss;
                valoresDest.ValorIssSpecified = valoresOrig.ValorIssSpecified;
                valoresDest.OutrasRetencoes = valoresOrig.OutrasRetencoes;
                valoresDest.OutrasRetencoesSpecified = valoresOrig.OutrasRetencoesSpecified;
                // BaseCalculo is always emitted, and its value is derived rather than copied:
                // ValorServicos minus ValorDeducoes and minus DescontoIncondicionado, each
                // subtracted only when its Specified flag is set. For example, 1000 with
                // deductions of 100 and an unconditional discount of 50 gives 850; with only the
                // discount specified, it gives 950.
                valoresDest.BaseCalculoSpecified = true;
                valoresDest.BaseCalculo = valoresOrig.ValorServicos;
                if (valoresOrig.ValorDeducoesSpecified)
                {
                    valoresDest.BaseCalculo -= valoresOrig.ValorDeducoes;
                }
                if (valoresOrig.DescontoIncondicionadoSpecified)
                {
                    valoresDest.BaseCalculo -= valoresOrig.DescontoIncondicionado;
                }
                // The shared rate is divided by 100 and rounded to six decimals through text: 5
                // gives 0.05, 2.5 gives 0.025, and 1.2345678 gives 0.012346. ToString and
                // Decimal.Parse both use the current culture, so the separators written are the
                // ones read back.
                valoresDest.Aliquota = Decimal.Parse((valoresOrig.Aliquota / 100).ToString("N6"));
                valoresDest.AliquotaSpecified = valoresOrig.AliquotaSpecified;
                // Only an IssRetido of exactly 1 counts as retained. Any other value clears the
                // flag and zeroes ValorIssRetido, which matters because ValorIssRetido is
                // subtracted in the net value below.
                if (servicoOrig.IssRetido == 1)
                {
                    valoresDest.ValorIssRetidoSpecified = true;
                    valoresDest.ValorIssRetido = valoresDest.ValorIss;
                }
                else
                {
                    valoresDest.ValorIssRetidoSpecified = false;
                    valoresDest.ValorIssRetido = 0;
                }
                // ValorLiquidoNfse starts from ValorServicos minus ValorIssRetido, then subtracts
                // each specified PIS, COFINS, INSS, IR, CSLL, other retentions and both discounts;
                // deductions are not part of it. For example, 1000 with 50 of ISS retained and PIS
                // 6.5 and COFINS 30 specified gives 913.5. The same note without retention gives
                // 963.5.
                valoresDest.ValorLiquidoNfseSpecified = true;
                valoresDest.ValorLiquidoNfse = valoresOrig.ValorServicos - valoresDest.ValorIssRetido;
                if (valoresOrig.ValorPisSpecified)
                {
                    valoresDest.ValorLiquidoNfse -= valoresOrig.ValorPis;
                }
                if (valoresOrig.ValorCofinsSpecified)
                {
                    valoresDest.ValorLiquidoNfse -= valoresOrig.ValorCofins;
                }
                if (valoresOrig.ValorInssSpecified)
                {
                    valoresDest.ValorLiquidoNfse -= valoresOrig.ValorInss;
                }
                if (valoresOrig.ValorIrSpecified)
                {
                    valoresDest.ValorLiquidoNfse -= valoresOrig.ValorIr;
                }
                if (valoresOrig.ValorCsllSpecified)
                {
                    valoresDest.ValorLiquidoNfse -= valoresOrig.ValorCsll;
                }
                if (valoresOrig.OutrasRetencoesSpecified)
                {
                    valoresDest.ValorLiquidoNfse -= valoresOrig.OutrasRetencoes;
                }
                if (valoresOrig.DescontoIncondicionadoSpecified)
                {
                    valoresDest.ValorLiquidoNfse -= valoresOrig.DescontoIncondicionado;
                }
                if (valoresOrig.DescontoCondicionadoSpecified)
                {
                    valoresDest.ValorLiquidoNfse -= valoresOrig.DescontoCondicionado;
                }
                // The discounts are copied after the net value is computed, but that computation
                // reads them from valoresOrig, so this order does not change the result.
                valoresDest.DescontoCondicionado = valoresOrig.DescontoCondicionado;
                valoresDest.DescontoCondicionadoSpecified = valoresOrig.DescontoCondicionadoSpecified;
                valoresDest.DescontoIncondicionado = valoresOrig.DescontoIncondicionado;
                valoresDest.DescontoIncondicionadoSpecified = valoresOrig.DescontoIncondicionadoSpecified;
                servicoDest.ItemListaServico = servicoOrig.ItemListaServico;
                servicoDest.CodigoCnaeSpecified = servicoOrig.CodigoCnaeSpecified;
                servicoDest.CodigoCnae = servicoOrig.CodigoCnae;
                servicoDest.CodigoTributacaoMunicipio = servicoOrig.CodigoTributacaoMunicipio;
                servicoDest.Discriminacao = servicoOrig.Discriminacao;
                servicoDest.CodigoMunicipio = servicoOrig.CodigoMunicipio;
                infRpsDest.Prestador = new nfse_issintegra.tcIdentificacaoPrestador();
                infRpsDest.Prestador.Cnpj = infDeclOrig.Prestador.CpfCnpj.Item;
                infRpsDest.Prestador.InscricaoMunicipal = infDeclOrig.Prestador.InscricaoMunicipal;
                infRpsDest.Tomador = new nfse_issintegra.tcDadosTomador();
                nfse_issintegra.tcDadosTomador tomadorDest = infRpsDest.Tomador;
                nfsetipos.tcDadosTomador tomadorOrig = infDeclOrig.Tomador;
                // IdentificacaoTomador and its CpfCnpj are optional and stay null on the
                // destination when absent. The choice is reduced to two cases: a shared Cnpj stays
                // Cnpj, and any other element name becomes Cpf.
                if (tomadorOrig.IdentificacaoTomador != null)
                {
                    tomadorDest.IdentificacaoTomador = new nfse_issintegra.tcIdentificacaoTomador();
                    if (tomadorOrig.IdentificacaoTomador.CpfCnpj != null)
                    {
                        tomadorDest.IdentificacaoTomador.CpfCnpj = new nfse_issintegra.tcCpfCnpj();
                        tomadorDest.IdentificacaoTomador.CpfCnpj.ItemElementName = tomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_issintegra.ItemChoiceType.Cnpj : nfse_issintegra.ItemChoiceType.Cpf;
                        tomadorDest.IdentificacaoTomador.CpfCnpj.Item = tomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    tomadorDest.IdentificacaoTomador.InscricaoMunicipal = tomadorOrig.IdentificacaoTomador.InscricaoMunicipal;
                }
                // Tomador itself is required here; only its parts are checked for null.
                tomadorDest.RazaoSocial = tomadorOrig.RazaoSocial;
                if (tomadorOrig.Endereco != null)
                {
                    tomadorDest.Endereco = new nfse_issintegra.tcEndereco();
                    tomadorDest.Endereco.Endereco = tomadorOrig.Endereco.Endereco;
                    tomadorDest.Endereco.Numero = tomadorOrig.Endereco.Numero;
                    tomadorDest.Endereco.Complemento = tomadorOrig.Endereco.Complemento;
                    tomadorDest.Endereco.Bairro = tomadorOrig.Endereco.Bairro;
                    tomadorDest.Endereco.CodigoMunicipioSpecified = tomadorOrig.Endereco.CodigoMunicipioSpecified;
                    tomadorDest.Endereco.CodigoMunicipio = tomadorOrig.Endereco.CodigoMunicipio;
                    tomadorDest.Endereco.Uf = tomadorOrig.Endereco.Uf;
                    // Cep is parsed as an int and always flagged as present, so an address needs a
                    // digits-only Cep. "12345678" parses, while "12345-678" throws FormatException
                    // and null throws ArgumentNullException, both of which leave
                    // BeltaroEnviarLoteRps uncaught. An int holds no leading zeros, so "01234567"
                    // becomes 1234567.
                    tomadorDest.Endereco.CepSpecified = true;
                    tomadorDest.Endereco.Cep = int.Parse(tomadorOrig.Endereco.Cep);
                }
                if (tomadorOrig.Contato != null)
                {
                    tomadorDest.Contato = new nfse_issintegra.tcContato();
                    tomadorDest.Contato.Telefone = tomadorOrig.Contato.Telefone;
                    tomadorDest.Contato.Email = tomadorOrig.Contato.Email;
                }
                // IntermediarioServico is never sent, whatever the source holds.
                infRpsDest.IntermediarioServico = null;
            }

            return dest;
        }

        /// <summary>
        /// Walks the parallel Items and ItemsElementName arrays of a provider lot response and
        /// copies each known item into the shared model at the same index, so the two arrays must
        /// have equal length. An element name outside the four handled leaves Items[i] null and
        /// ItemsElementName[i] at the enum's default value.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_issintegra.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();

            dest.Items = new object[orig.Items.Length];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];
            for (int i = 0; i < orig.Items.Length; i++)
            {
                if (orig.ItemsElementName[i] == nfse_issintegra.ItemsChoiceType3.NumeroLote)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_issintegra.ItemsChoiceType3.DataRecebimento)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_issintegra.ItemsChoiceType3.Protocolo)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    dest.Items[i] = orig.Items[i];

                    // ToString on the stored item gives its text, and with several Protocolo items
                    // the last one stays in the field.
                    protocolo = orig.Items[i].ToString();

                }
                else if (orig.ItemsElementName[i] == nfse_issintegra.ItemsChoiceType3.ListaMensagemRetorno)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    ConverteListaMensagemRetorno((nfse_issintegra.ListaMensagemRetorno)orig.Items[i], (nfsetipos.ListaMensagemRetorno)dest.Items[i]);
                }
            }

            return dest;
        }

        /// <summary>
        /// Only the prestador and Protocolo are carried over, and the prestador's CpfCnpj.Item goes
        /// into Cnpj whatever kind of identifier it is.
        /// </summary>
        public nfse_issintegra.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            nfse_issintegra.ConsultarLoteRpsEnvio dest = new nfse_issintegra.ConsultarLoteRpsEnvio();

            dest.Prestador = new nfse_issintegra.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.Protocolo;

            return dest;
        }

        /// <summary>
        /// Chooses the shape by the runtime type of orig.Item. A message list gives Situacao 3, and
        /// a list of NFS-e gives Situacao 4 with only its first CompNfse converted through
        /// ConverteNfse. Any other type leaves Item null and Situacao at its default, and a null
        /// orig.Item makes GetType throw.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_issintegra.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            if (orig.Item.GetType() == typeof(nfse_issintegra.ListaMensagemRetorno))
            {
                dest.Situacao = 3;
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_issintegra.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_issintegra.ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Situacao = 4;
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                nfsetipos.tcCompNfse[] CompNfse = new nfsetipos.tcCompNfse[1];
                CompNfse[0] = new nfsetipos.tcCompNfse();
                nfse_issintegra.ConsultarLoteRpsRespostaListaNfse listaOrig = (nfse_issintegra.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                CompNfse[0].Nfse = new nfsetipos.tcNfse();
                // Nfse.versao is fixed at 1.00 rather than taken from the source.
                CompNfse[0].Nfse.versao = "1.00";
                CompNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_issintegra.tcInfNfse nfseOrig = listaOrig.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = CompNfse[0].Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);
                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = CompNfse;
            }

            return dest;
        }

        /// <summary>
        /// Copies the prestador and the RPS number, series and type; nothing else from the shared
        /// request reaches the provider.
        /// </summary>
        public nfse_issintegra.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            nfse_issintegra.ConsultarNfseRpsEnvio dest = new nfse_issintegra.ConsultarNfseRpsEnvio();

            dest.Prestador = new nfse_issintegra.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_issintegra.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;

            return dest;
        }

        /// <summary>
        /// Uses the same runtime type test as the lot response: messages are copied, and a single
        /// CompNfse goes through ConverteNfse. No versao is set on the Nfse here, unlike in the lot
        /// and number conversions.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_issintegra.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();
            if (orig.Item.GetType() == typeof(nfse_issintegra.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_issintegra.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_issintegra.tcCompNfse))
            {
                nfsetipos.tcCompNfse nfseDest = new nfsetipos.tcCompNfse();
                nfseDest.Nfse = new nfsetipos.tcNfse();
                nfseDest.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_issintegra.tcInfNfse nfseOrig = ((nfse_issintegra.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDestInfNfse = nfseDest.Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDestInfNfse);
                dest.Item = nfseDest;
            }
            return dest;
        }
        /// <summary>
        /// The range in the shared request collapses to Faixa.NumeroNfseInicial; no other part of
        /// Faixa is copied, so at most that one NFS-e is requested.
        /// </summary>
        public nfse_issintegra.ConsultarNfseEnvio ConverteConsultarNfseEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            nfse_issintegra.ConsultarNfseEnvio dest = new nfse_issintegra.ConsultarNfseEnvio();

            dest.Prestador = new nfse_issintegra.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.NumeroNfse = orig.Faixa.NumeroNfseInicial;

            return dest;
        }

        /// <summary>
        /// Messages are copied as a list. A result is wrapped as a one-element CompNfse array built
        /// from the provider's single CompNfse, with versao fixed at 1.00.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_issintegra.ConsultarNfseResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();
            if (orig.Item.GetType() == typeof(nfse_issintegra.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_issintegra.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_issintegra.ConsultarNfseRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                nfsetipos.tcCompNfse[] CompNfse = new nfsetipos.tcCompNfse[1];
                CompNfse[0] = new nfsetipos.tcCompNfse();
                nfse_issintegra.ConsultarNfseRespostaListaNfse listaOrig = (nfse_issintegra.ConsultarNfseRespostaListaNfse)orig.Item;
                CompNfse[0].Nfse = new nfsetipos.tcNfse();
                CompNfse[0].Nfse.versao = "1.00";
                CompNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_issintegra.tcInfNfse nfseOrig = listaOrig.CompNfse.Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = CompNfse[0].Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = CompNfse;
            }
            return dest;
        }

        /// <summary>
        /// The NFS-e's CpfCnpj.Item always goes into Cnpj, and CodigoCancelamento is turned into
        /// its decimal text, so 2 becomes "2".
        /// </summary>
        public nfse_issintegra.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            nfse_issintegra.CancelarNfseEnvio dest = new nfse_issintegra.CancelarNfseEnvio();
            dest.Pedido = new nfse_issintegra.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_issintegra.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_issintegra.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento.ToString();

            return dest;
        }

        /// <summary>
        /// For a confirmation, builds a one-element cancellation array. CodigoCancelamento goes
        /// from text back to a number: "2" gives 2, and non-numeric text makes int.Parse throw.
        /// Values outside -128..127 do not fit the sbyte cast and wrap in an unchecked context, so
        /// "200" gives -56. The identifier is always marked as Cnpj.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_issintegra.CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();
            if (orig.Item.GetType() == typeof(nfse_issintegra.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_issintegra.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_issintegra.tcCancelamentoNfse))
            {
                nfsetipos.tcCancelamentoNfse[] ret = new nfsetipos.tcCancelamentoNfse[1];
                ret[0] = new nfsetipos.tcCancelamentoNfse();
                ret[0].versao = "1.00";

                nfsetipos.tcConfirmacaoCancelamento confDest = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_issintegra.tcConfirmacaoCancelamento confOrig = ((nfse_issintegra.tcCancelamentoNfse)orig.Item).Confirmacao;
                confDest.Pedido = new nfsetipos.tcPedidoCancelamento();
                confDest.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                confDest.Pedido.InfPedidoCancelamento.Id = confOrig.Pedido.InfPedidoCancelamento.Id;
                confDest.Pedido.InfPedidoCancelamento.CodigoCancelamento = (sbyte)int.Parse(confOrig.Pedido.InfPedidoCancelamento.CodigoCancelamento);
                confDest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                confDest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                confDest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                confDest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                confDest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = confOrig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj;
                confDest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = confOrig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                confDest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = confOrig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                confDest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = confOrig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                // The provider's DataHoraCancelamento becomes DataHora in the shared model.
                confDest.DataHora = confOrig.DataHoraCancelamento;
                ret[0].Confirmacao = confDest;
                dest.Item = ret;
            }

            return dest;
        }

        /// <summary>
        /// Copies code, message and correction entry by entry. A null or empty source list returns
        /// early and leaves dest.MensagemRetorno unassigned, so an empty reply list becomes a
        /// ListaMensagemRetorno with no entries.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_issintegra.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Follows the same pattern for lot messages, which also carry the RPS number, series and
        /// type. Each source entry must have IdentificacaoRps, or the copy throws
        /// NullReferenceException.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_issintegra.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }

        /// <summary>
        /// Fills an existing shared tcInfNfse from a provider one; the caller creates nfseDest, and
        /// this method only writes into it. Only part of the data is carried over: amounts shrink
        /// to ValorServicos plus a derived net value, and most Specified flags are set false so
        /// XmlSerializer leaves those fields out. Fixed values fill the remaining gaps, such as RPS
        /// Status 1 and CodigoPais.
        /// </summary>
        private void ConverteNfse(nfse_issintegra.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;


            // ValoresNfse is built only when the provider values exist, with BaseCalculo, Aliquota
            // and ValorIss marked absent. ValorLiquidoNfse is ValorServicos minus only the
            // specified PIS, COFINS, INSS, IR and CSLL, so 1000 with PIS 6.5 and COFINS 30 gives
            // 963.5. Retained ISS, other retentions and discounts are not subtracted here.
            if (nfseOrig.Servico != null && nfseOrig.Servico.Valores != null)
            {
                //Cria ValoresNfse baseado nos valores do servico
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.Servico.Valores.ValorServicos
                    - (nfseOrig.Servico.Valores.ValorPisSpecified ? nfseOrig.Servico.Valores.ValorPis : 0)
                    - (nfseOrig.Servico.Valores.ValorCofinsSpecified ? nfseOrig.Servico.Valores.ValorCofins : 0)
                    - (nfseOrig.Servico.Valores.ValorInssSpecified ? nfseOrig.Servico.Valores.ValorInss : 0)
                    - (nfseOrig.Servico.Valores.ValorIrSpecified ? nfseOrig.Servico.Valores.ValorIr : 0)
                    - (nfseOrig.Servico.Valores.ValorCsllSpecified ? nfseOrig.Servico.Valores.ValorCsll : 0);
            }
            nfseDest.ValorCreditoSpecified = false;
            if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                // ToString on the provider's Cep writes plain digits with no leading zeros and no
                // separator, so 1234567 becomes "1234567".
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString();
            }

            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico inf = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            inf.Rps = new nfsetipos.tcInfRps();
            // IdentificacaoRps is optional here. DataEmissao comes from DataEmissaoRps, and Status
            // is fixed at 1 whatever the provider reports.
            if (nfseOrig.IdentificacaoRps != null)
            {
                inf.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                inf.Rps.IdentificacaoRps.Numero = nfseOrig.IdentificacaoRps.Numero;
                inf.Rps.IdentificacaoRps.Serie = nfseOrig.IdentificacaoRps.Serie;
                inf.Rps.IdentificacaoRps.Tipo = nfseOrig.IdentificacaoRps.Tipo;
            }
            inf.Rps.DataEmissao = nfseOrig.DataEmissaoRps;
            inf.Rps.Status = 1;
            inf.Rps.RpsSubstituido = null;
            inf.Competencia = nfseOrig.Competencia;
            inf.Servico = new nfsetipos.tcDadosServico();
            // From here on Servico is required: a null Servico makes servicoOrig.Valores throw
            // NullReferenceException.
            nfse_issintegra.tcDadosServico servicoOrig = nfseOrig.Servico;
            nfsetipos.tcDadosServico servicoDest = inf.Servico;
            // Only ValorServicos is carried into the declaration, and every other amount is
            // flagged absent so it is not serialized. IssRetido moves from Valores back to
            // Servico, mirroring the send conversion.
            if (servicoOrig.Valores != null)
            {
                inf.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                nfse_issintegra.tcValores valoresOrig = servicoOrig.Valores;
                nfsetipos.tcValoresDeclaracaoServico valoresDest = servicoDest.Valores;
                valoresDest.ValorServicos = valoresOrig.ValorServicos;
                valoresDest.ValorDeducoesSpecified = false;
                valoresDest.ValorPisSpecified = false;
                valoresDest.ValorCofinsSpecified = false;
                valoresDest.ValorInssSpecified = false;
                valoresDest.ValorIrSpecified = false;
                valoresDest.ValorCsllSpecified = false;
                valoresDest.OutrasRetencoesSpecified = false;
                valoresDest.ValorIssSpecified = false;
                valoresDest.AliquotaSpecified = false;
                valoresDest.DescontoIncondicionadoSpecified = false;
                valoresDest.DescontoCondicionadoSpecified = false;
                servicoDest.IssRetido = servicoOrig.Valores.IssRetido;
            }
            servicoDest.ResponsavelRetencaoSpecified = false;
            servicoDest.ItemListaServico = servicoOrig.ItemListaServico;
            servicoDest.CodigoCnaeSpecified = servicoOrig.CodigoCnaeSpecified;
            servicoDest.CodigoCnae = servicoOrig.CodigoCnae;
            servicoDest.CodigoTributacaoMunicipio = servicoOrig.CodigoTributacaoMunicipio;
            servicoDest.Discriminacao = servicoOrig.Discriminacao;
            servicoDest.CodigoMunicipio = servicoOrig.CodigoMunicipio;
            // CodigoPais is a fixed value, not read from the provider NFS-e.
            servicoDest.CodigoPais = "1058";
            // Reverses the mapping used when sending: 1 and 2 give 1, 3 gives 3, 4 gives 5, 5
            // gives 6, and 6 gives 7. The round trip is not exact: an ExigibilidadeISS of 4 is
            // sent as 1 and comes back as 1, and 2 comes back as 3, while 1, 3, 5, 6 and 7 return
            // unchanged. Other values leave ExigibilidadeISS at its default.
            switch (nfseOrig.NaturezaOperacao)
            {
                case 1:
                case 2:
                    servicoDest.ExigibilidadeISS = 1;
                    break;
                case 3:
                    servicoDest.ExigibilidadeISS = 3;
                    break;
                case 4:
                    servicoDest.ExigibilidadeISS = 5;
                    break;
                case 5:
                    servicoDest.ExigibilidadeISS = 6;
                    break;
                case 6:
                    servicoDest.ExigibilidadeISS = 7;
                    break;
            }
            servicoDest.MunicipioIncidenciaSpecified = false;
            servicoDest.NumeroProcesso = null;

            // PrestadorServico requires IdentificacaoPrestador, and its Cnpj is always marked as
            // the Cnpj choice.
            if (nfseOrig.PrestadorServico != null)
            {
                inf.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                inf.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                inf.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                inf.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.Cnpj;
                inf.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }

            // When TomadorServico is present, IdentificacaoTomador and its CpfCnpj must be present
            // too, while Endereco and Contato stay optional.
            if (nfseOrig.TomadorServico != null)
            {
                inf.Tomador = new nfsetipos.tcDadosTomador();
                inf.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                inf.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                inf.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_issintegra.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                inf.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
                inf.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                inf.Tomador.RazaoSocial = nfseOrig.TomadorServico.RazaoSocial;
                if (nfseOrig.TomadorServico.Endereco != null)
                {
                    inf.Tomador.Endereco = new nfsetipos.tcEndereco();
                    inf.Tomador.Endereco.Endereco = nfseOrig.TomadorServico.Endereco.Endereco;
                    inf.Tomador.Endereco.Numero = nfseOrig.TomadorServico.Endereco.Numero;
                    inf.Tomador.Endereco.Complemento = nfseOrig.TomadorServico.Endereco.Complemento;
                    inf.Tomador.Endereco.Bairro = nfseOrig.TomadorServico.Endereco.Bairro;
                    inf.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrig.TomadorServico.Endereco.CodigoMunicipioSpecified;
                    inf.Tomador.Endereco.CodigoMunicipio = nfseOrig.TomadorServico.Endereco.CodigoMunicipio;
                    inf.Tomador.Endereco.Uf = nfseOrig.TomadorServico.Endereco.Uf;
                    inf.Tomador.Endereco.CodigoPaisSpecified = false;
                    inf.Tomador.Endereco.Cep = nfseOrig.TomadorServico.Endereco.Cep.ToString();
                }
                if (nfseOrig.TomadorServico.Contato != null)
                {
                    inf.Tomador.Contato = new nfsetipos.tcContato();
                    inf.Tomador.Contato.Email = nfseOrig.TomadorServico.Contato.Email;
                    inf.Tomador.Contato.Telefone = nfseOrig.TomadorServico.Contato.Telefone;
                }
            }

            // The provider keeps CpfCnpj directly on IntermediarioServico, and it goes into
            // IdentificacaoIntermediario here with the same Cnpj-or-Cpf reduction.
            if (nfseOrig.IntermediarioServico != null)
            {
                inf.Intermediario = new nfsetipos.tcDadosIntermediario();
                inf.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                inf.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                inf.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = nfseOrig.IntermediarioServico.CpfCnpj.ItemElementName == nfse_issintegra.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                inf.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.IntermediarioServico.CpfCnpj.Item;
                inf.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrig.IntermediarioServico.InscricaoMunicipal;
                inf.Intermediario.RazaoSocial = nfseOrig.IntermediarioServico.RazaoSocial;
            }
            // ConstrucaoCivil is always empty and RegimeEspecialTributacao is marked absent, while
            // IncentivadorCultural goes back into IncentivoFiscal.
            inf.ConstrucaoCivil = null;
            inf.RegimeEspecialTributacaoSpecified = false;
            inf.OptanteSimplesNacional = nfseOrig.OptanteSimplesNacional;
            inf.IncentivoFiscal = nfseOrig.IncentivadorCultural;

        }

        /// <summary>
        /// Normalises date text to yyyy-MM-ddTHH:mm:ss in three steps: parse with en-US rules, then
        /// with the current culture, and, if both throw, use the current local time. The result
        /// always has that format, but in the last case the value no longer comes from the input,
        /// and only the log lines show it. A date-only value gets midnight as its time.
        /// </summary>
        private string FormataData(string data)
        {
            try
            {
                data = Convert.ToDateTime(data, new System.Globalization.CultureInfo("en-US")).ToString("yyyy-MM-ddTHH:mm:ss");
            }
            catch (Exception)
            {
                try
                {
                    Log.WriteLine("erro FormataData(1)");
                    data = Convert.ToDateTime(data).ToString("yyyy-MM-ddTHH:mm:ss");
                }
                catch (Exception)
                {
                    Log.WriteLine("erro FormataData(2)");
                    data = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                }
            }
            return data;
        }

        // Trata mensagens de retorno do webservice
        private string montaMensagemRetorno(string resposta, string cnpj)
        {
            // Prefers Resultado elements and falls back to MensagemRetorno only when there are
            // none, matching both by local name in any namespace. Each node found contributes one
            // entry, so a reply with two MensagemRetorno gives two entries.
            XmlDocument doc2 = new XmlDocument();
            doc2.LoadXml(resposta);
            XmlNodeList response = doc2.GetElementsByTagName("Resultado", "*");
            if (response == null || response.Count == 0) response = doc2.GetElementsByTagName("MensagemRetorno", "*");

            string mensagem = "";
            foreach (XmlNode node in response)
            {

                // Children are read by position as code, message and correction, and each defaults
                // to an empty string when missing.
                string codigo = node.ChildNodes.Item(0) != null ? node.ChildNodes.Item(0).InnerText : "";
                string menssagem = node.ChildNodes.Item(1) != null ? node.ChildNodes.Item(1).InnerText : "";
                string correcao = node.ChildNodes.Item(2) != null ? node.ChildNodes.Item(2).InnerText : "";

                // The defaults cascade: a missing correction gets the generic text, and a missing
                // message then takes the correction. A node holding only a code therefore yields
                // that generic text in both Mensagem and Correcao.
                if (correcao.Equals("")) correcao = "Verificar mensagem de erro e realizar a correção";
                if (menssagem.Equals("")) menssagem = correcao;

                if (codigo.Equals("L158") || codigo.Equals("E179"))
                {
                    mensagem += "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + menssagem + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";
                }
                else
                {
                    mensagem += "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + menssagem + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";
                }

            }
            // When the reply has no Resultado and no MensagemRetorno, it is reported as not found
            // under code 99.
            if (mensagem.Equals(""))
            {
                mensagem = "<MensagemRetorno><Codigo>99</Codigo><Mensagem>nota não encontrado na base de dados da prefeitura</Mensagem><Correcao>Realize nova consulta!</Correcao></MensagemRetorno>";
            }
            return mensagem;
        }

        /// <summary>
        /// Wraps the request XML in a SOAP 1.1 envelope, posts it to url and returns the raw reply
        /// body. The url doubles as the namespace of the api prefix, and operacao names both the
        /// body element and the SOAPAction header, so "CancelarNfse" yields an api:CancelarNfse
        /// element and SOAPAction CancelarNfse. HTTP error statuses surface as WebException from
        /// GetResponse and are not caught here or by the callers' try blocks, which start after
        /// this call.
        /// </summary>
        private string Transmite(string url, X509Certificate2 certificado, string operacao, string xml)
        {
            string resultado;

            string soap =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:api=\""
            + url + "\"><soapenv:Header/><soapenv:Body><api:"
            + operacao + ">" + xml + "</api:" + operacao + "></soapenv:Body></soapenv:Envelope>";

            // The whole envelope, request included, goes to the log before sending.
            Log.WriteLine("Soap: " + soap);

            //Usado para soliciações acima do SSL3.0
            ServicePointManager.Expect100Continue = false;
            // Both settings are static on ServicePointManager and apply to every later connection
            // in the process, not just this request. SecurityProtocol is narrowed to TLS 1.2
            // alone, and with Expect100Continue off the body is sent without waiting for a 100
            // Continue reply.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(url);
            // The client certificate is attached only for URLs starting with https (compared
            // case-insensitively); for any other scheme it is not added.
            if (url.ToLower().StartsWith("https"))
            {
                webrequest.ClientCertificates.Add(certificado);
            }

            webrequest.Method = "POST";
            webrequest.ContentType = @"text/xml;charset=UTF-8";
            webrequest.Headers.Add("SOAPAction", operacao);
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] bytes = encoding.GetBytes(soap);
            // ContentLength must be the UTF-8 byte count, not the string length: a "ç" in the
            // request is one char but two bytes, so using soap.Length would cut the body short.
            webrequest.ContentLength = bytes.Length;
            Stream stream = webrequest.GetRequestStream();
            stream.Write(bytes, 0, bytes.Length);
            stream.Close();

            // Blocks until the reply arrives. StreamReader decodes the body as UTF-8 unless it
            // starts with a byte order mark for another encoding.
            WebResponse webresponse = webrequest.GetResponse();
            StreamReader streamReader = new StreamReader(webresponse.GetResponseStream());
            resultado = streamReader.ReadToEnd();
            streamReader.Close();

            return resultado;
        }
    }
}

/*
 * End-to-end tests that run plugin_issintegra through Programa.Executa against an
 * issintegra.Servidor started in-process on a free loopback port. xUnit builds the Ambiente
 * fixture once for the class. The fixture starts the server and sends the EnviarLoteRps sample, so
 * lote protocol 1 and its notes exist before any test runs. All tests share that server's
 * in-memory state, and CancelaUmaVezEDepoisRecusa changes it by cancelling the second note.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using exemplo;
using nfsecomum;
using Xunit;

namespace tests
{
    public class Ambiente
    {
        public readonly string Url;
        public readonly IPluginSolucao Plugin = new plugins.plugin_issintegra();
        public readonly X509Certificate2 Certificado = PartesTestes.Certificado();
        public readonly string RespostaLote;

        public Ambiente()
        {
            // Binding port 0 lets the operating system choose a free port. The port is read and
            // released so the server can listen on it.
            TcpListener porta = new TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)porta.LocalEndpoint).Port + "/";
            porta.Stop();
            new issintegra.Servidor(Url);
            // Sent once here so every test can count on lote protocol 1 and its notes existing.
            // Sending the same RPS again is refused as a repeat.
            RespostaLote = Executa("EnviarLoteRps", Envio("EnviarLoteRps"));
        }

        public object Envio(string operacao)
        {
            // Sample requests come from XML files named after the operation, next to the test
            // binary. The synchronous send reuses EnviarLoteRps.xml because Sincrono is stripped
            // from the name.
            return Programa.LeEnvio(operacao, Path.Combine(AppContext.BaseDirectory, operacao.Replace("Sincrono", "") + ".xml"));
        }

        public string Executa(string operacao, object envio)
        {
            return Programa.Executa(Plugin, operacao, envio, Url, Certificado);
        }

        public string Posta(string operacao, string pedido)
        {
            // Builds a bare SOAP envelope by hand and posts it straight to the server, bypassing
            // the plugin, so a test can read the raw ISSIntegra answer.
            string soap = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><" + operacao + ">" + pedido + "</" + operacao + "></s:Body></s:Envelope>";
            using (HttpClient cliente = new HttpClient())
            {
                // Result blocks on each async call, and the body is returned whatever the HTTP
                // status.
                return cliente.PostAsync(Url, new StringContent(soap)).Result.Content.ReadAsStringAsync().Result;
            }
        }
    }

    public class JobsTestes : IClassFixture<Ambiente>
    {
        private readonly Ambiente ambiente;
        /// <summary>
        /// The server numbers notes as the current year plus an 11-digit zero-padded sequence, so
        /// this prefix rebuilds full numbers.
        /// </summary>
        private readonly string ano = DateTime.Now.Year.ToString();

        public JobsTestes(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        [Fact]
        public void VersaoEURLs()
        {
            string versao = "", producao = "", homologacao = "";
            ambiente.Plugin.Versao(ref versao);
            ambiente.Plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("5", versao);
            Assert.StartsWith("https://eunapolis-ba.issintegra.com.br/", producao);
            Assert.StartsWith("https://eunapolis-ba.treino-issintegra.com.br/", homologacao);
        }

        [Fact]
        public void EnviaLoteAssinadoERecebeProtocoloEORpsRepetidoERecusado()
        {
            // The server sends DataRecebimento as a bare date; the plugin's answer carries it as a
            // dateTime with T00:00:00 appended.
            Assert.Contains("<NumeroLote>1</NumeroLote><DataRecebimento>" + DateTime.Now.ToString("yyyy-MM-dd") + "T00:00:00</DataRecebimento><Protocolo>1</Protocolo>", ambiente.RespostaLote);

            string resposta = ambiente.Executa("EnviarLoteRps", ambiente.Envio("EnviarLoteRps"));
            // The repeat gets E03 for its already-received RPS and no Protocolo, so the server
            // stored no new lote.
            Assert.StartsWith("<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E03</Codigo>", resposta);
            Assert.DoesNotContain("Protocolo", resposta);
        }

        [Fact]
        public void EnvioSincronoNaoEOferecido()
        {
            // The plugin throws, naming the operation, rather than calling the server.
            NotSupportedException erro = Assert.Throws<NotSupportedException>(() => ambiente.Executa("EnviarLoteRpsSincrono", ambiente.Envio("EnviarLoteRpsSincrono")));
            Assert.Contains("EnviarLoteRpsSincrono", erro.Message);
        }

        [Fact]
        public void ConsultaLoteDaONumeroSemAnoEORps()
        {
            string resposta = ambiente.Executa("ConsultarLoteRps", ambiente.Envio("ConsultarLoteRps"));
            Assert.Contains("<Situacao>4</Situacao>", resposta);
            // The server stores the full year-prefixed number, but the plugin's lote answer shows
            // it as 1, without the year and padding.
            Assert.Contains("<InfNfse><Numero>1</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>101</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>", resposta);

            BeltaroConsultarLoteRpsEnvio desconhecido = (BeltaroConsultarLoteRpsEnvio)ambiente.Envio("ConsultarLoteRps");
            // An unknown protocol gets E04 from the server, which the plugin reports with Situacao
            // 3.
            desconhecido.ConsultarLoteRpsEnvio.Protocolo = "999";
            resposta = ambiente.Executa("ConsultarLoteRps", desconhecido);
            Assert.Contains("<Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E04</Codigo><Mensagem>Lote não encontrado", resposta);
        }

        [Fact]
        public void ConsultaPorRps()
        {
            string resposta = ambiente.Executa("ConsultarNfseRps", ambiente.Envio("ConsultarNfseRps"));
            Assert.Contains("<InfNfse><Numero>1</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>101</Numero>", resposta);

            BeltaroConsultarNfseRpsEnvio desconhecido = (BeltaroConsultarNfseRpsEnvio)ambiente.Envio("ConsultarNfseRps");
            // No stored RPS has number 999, so the server answers E05.
            desconhecido.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "999";
            resposta = ambiente.Executa("ConsultarNfseRps", desconhecido);
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E05</Codigo>", resposta);
        }

        [Fact]
        public void ConsultaPorNumero()
        {
            BeltaroConsultarNfseEnvio envio = (BeltaroConsultarNfseEnvio)ambiente.Envio("ConsultarNfse");
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = ano + "00000000001";
            string resposta = ambiente.Executa("ConsultarNfse", envio);
            // This answer keeps the full number with the year, unlike the lote and RPS queries,
            // which show 1.
            Assert.Contains("<InfNfse><Numero>" + ano + "00000000001</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>101</Numero>", resposta);

            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = ano + "00000000999";
            resposta = ambiente.Executa("ConsultarNfse", envio);
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E06</Codigo>", resposta);
        }

        [Fact]
        public void CancelaUmaVezEDepoisRecusa()
        {
            BeltaroCancelarNfseEnvio envio = (BeltaroCancelarNfseEnvio)ambiente.Envio("CancelarNfse");
            // Targets the second note, which no other test here looks up by number. The answer
            // shows it as 2.
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = ano + "00000000002";
            string resposta = ambiente.Executa("CancelarNfse", envio);
            Assert.Contains("<Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>2</Numero><CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj>", resposta);
            Assert.Contains("<DataHora>" + DateTime.Now.ToString("yyyy-MM-dd"), resposta);

            // The same request again is refused with E07 because the server now marks the note as
            // cancelled.
            resposta = ambiente.Executa("CancelarNfse", envio);
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E07</Codigo><Mensagem>NFS-e já cancelada.</Mensagem>", resposta);
        }

        [Fact]
        public void RegrasDoEnvioNoXmlPostado()
        {
            // Posts the query raw, so the values checked are the ISSIntegra ones rather than
            // converted ones. The two notes of lote 1 come back in the order they were sent.
            string ret = ambiente.Posta("ConsultarLoteRps", "<ConsultarLoteRpsEnvio xmlns=\"" + PartesTestes.NS + "\"><Prestador><Cnpj>11222333000181</Cnpj></Prestador><Protocolo>1</Protocolo></ConsultarLoteRpsEnvio>");
            nfse_issintegra.ConsultarLoteRpsResposta lote = (nfse_issintegra.ConsultarLoteRpsResposta)new XmlSerializer(typeof(nfse_issintegra.ConsultarLoteRpsResposta)).Deserialize(new StringReader(ret));
            nfse_issintegra.tcInfNfse retido = ((nfse_issintegra.ConsultarLoteRpsRespostaListaNfse)lote.Item).CompNfse[0].Nfse.InfNfse;
            nfse_issintegra.tcInfNfse naoRetido = ((nfse_issintegra.ConsultarLoteRpsRespostaListaNfse)lote.Item).CompNfse[1].Nfse.InfNfse;

            // The server echoes each RPS's NaturezaOperacao and Servico as received, so these
            // assertions check what the plugin wrote into the lote. For example, the retained ISS
            // of 50 equals the base of 1000 × 0.05.
            Assert.Equal(1, retido.NaturezaOperacao);
            Assert.Equal(3, naoRetido.NaturezaOperacao);
            Assert.Equal(0.05m, retido.Servico.Valores.Aliquota);
            Assert.Equal(1000m, retido.Servico.Valores.BaseCalculo);
            Assert.Equal(390m, naoRetido.Servico.Valores.BaseCalculo);
            Assert.Equal(50m, retido.Servico.Valores.ValorIssRetido);
            // No retained ISS amount is written for the note without retention.
            Assert.False(naoRetido.Servico.Valores.ValorIssRetidoSpecified);
            Assert.Equal(913.50m, retido.Servico.Valores.ValorLiquidoNfse);
            Assert.Equal(490m, naoRetido.Servico.Valores.ValorLiquidoNfse);
        }
    }
}

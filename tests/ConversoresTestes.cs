/*
 * Unit tests for the plugin_issintegra converters that turn ISSIntegra response objects from the
 * nfse_issintegra namespace into the shared nfsetipos classes, with no network involved. Each test
 * builds an ISSIntegra response by wrapping an XML fragment in its root element and deserializing
 * it. It then calls one Converte* method and checks the fields that method copies, renames or
 * computes.
 */
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace tests
{
    public class ConversoresTestes
    {
        /// <summary>
        /// Shared note used by three tests: service value 100.00 with PIS 1.00 and IR 1.50,
        /// IssRetido 2, NaturezaOperacao 4, RPS 7/A/1 and a 15-digit note number.
        /// </summary>
        private const string InfNfse = "<Nfse><InfNfse Id=\"N7\"><Numero>202600000000007</Numero><CodigoVerificacao>A1B2C3</CodigoVerificacao><DataEmissao>2026-12-10T10:00:00</DataEmissao>"
            + "<IdentificacaoRps><Numero>7</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissaoRps>2026-12-09</DataEmissaoRps><NaturezaOperacao>4</NaturezaOperacao>"
            + "<Servico><Valores><ValorServicos>100.00</ValorServicos><ValorPis>1.00</ValorPis><ValorIr>1.50</ValorIr><IssRetido>2</IssRetido></Valores>"
            + "<ItemListaServico>1.07</ItemListaServico><Discriminacao>Suporte</Discriminacao><CodigoMunicipio>2910800</CodigoMunicipio></Servico>"
            + "<PrestadorServico><IdentificacaoPrestador><Cnpj>11222333000181</Cnpj></IdentificacaoPrestador></PrestadorServico></InfNfse></Nfse>";

        private readonly plugins.plugin_issintegra plugin = new plugins.plugin_issintegra();

        /// <summary>
        /// Names the wrapper after T's class name in the PartesTestes.NS namespace. This works only
        /// while T's root element name equals its class name.
        /// </summary>
        private static T Le<T>(string conteudo)
        {
            string xml = "<" + typeof(T).Name + " xmlns=\"" + PartesTestes.NS + "\">" + conteudo + "</" + typeof(T).Name + ">";
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        [Fact]
        public void ConsultaPorRpsConverteANotaEDescontaAsRetencoes()
        {
            nfsetipos.ConsultarNfseRpsResposta resposta = plugin.ConverteConsultarNfseRpsResposta(Le<nfse_issintegra.ConsultarNfseRpsResposta>("<CompNfse>" + InfNfse + "</CompNfse>"));

            nfsetipos.tcInfNfse nota = ((nfsetipos.tcCompNfse)resposta.Item).Nfse.InfNfse;
            Assert.Equal("202600000000007", nota.Numero);
            // 97.50 = 100.00 − 1.00 − 1.50. The converter takes the net value from the service
            // value less the PIS and IR in the sample.
            Assert.Equal(97.50m, nota.ValoresNfse.ValorLiquidoNfse);
            // The sample has no ExigibilidadeISS, so this 5 is produced by the converter from the
            // ISSIntegra fields, whose NaturezaOperacao is 4.
            Assert.Equal(5, nota.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS);
            Assert.Equal("7", nota.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
            // The sample's plain Cnpj element lands in tcCpfCnpj.Item.
            Assert.Equal("11222333000181", nota.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item);
        }

        [Fact]
        public void ConsultaLoteConverteNotaOuMensagens()
        {
            nfsetipos.ConsultarLoteRpsResposta resposta = plugin.ConverteConsultarLoteRpsResposta(Le<nfse_issintegra.ConsultarLoteRpsResposta>("<ListaNfse><CompNfse>" + InfNfse + "</CompNfse></ListaNfse>"));
            // The input has no Situacao. The converter gives 4 when a note list arrives and 3 when
            // a message list arrives, as the second half checks.
            Assert.Equal(4, resposta.Situacao);
            Assert.Equal("A1B2C3", ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)resposta.Item).CompNfse[0].Nfse.InfNfse.CodigoVerificacao);

            resposta = plugin.ConverteConsultarLoteRpsResposta(Le<nfse_issintegra.ConsultarLoteRpsResposta>("<ListaMensagemRetorno><MensagemRetorno><Codigo>E4</Codigo><Mensagem>Lote não encontrado</Mensagem><Correcao>Confira</Correcao></MensagemRetorno></ListaMensagemRetorno>"));
            Assert.Equal(3, resposta.Situacao);
            nfsetipos.tcMensagemRetorno mensagem = ((nfsetipos.ListaMensagemRetorno)resposta.Item).MensagemRetorno[0];
            Assert.Equal("E4", mensagem.Codigo);
            Assert.Equal("Lote não encontrado", mensagem.Mensagem);
            Assert.Equal("Confira", mensagem.Correcao);
        }

        [Fact]
        public void ConsultaPorNumeroConverteANota()
        {
            nfsetipos.ConsultarNfseFaixaResposta resposta = plugin.ConverteConsultarNfseResposta(Le<nfse_issintegra.ConsultarNfseResposta>("<ListaNfse><CompNfse>" + InfNfse + "</CompNfse></ListaNfse>"));
            Assert.Equal("202600000000007", ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)resposta.Item).CompNfse[0].Nfse.InfNfse.Numero);
        }

        [Fact]
        public void CancelamentoConverteAConfirmacao()
        {
            nfsetipos.CancelarNfseResposta resposta = plugin.ConverteCancelarNfseResposta(Le<nfse_issintegra.CancelarNfseResposta>("<Cancelamento><Confirmacao><Pedido><InfPedidoCancelamento Id=\"C1\">"
                + "<IdentificacaoNfse><Numero>202600000000007</Numero><Cnpj>11222333000181</Cnpj><InscricaoMunicipal>123456</InscricaoMunicipal><CodigoMunicipio>2910800</CodigoMunicipio></IdentificacaoNfse>"
                + "<CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHoraCancelamento>2026-12-10T11:00:00</DataHoraCancelamento></Confirmacao></Cancelamento>"));

            // Item comes back as an array of tcCancelamentoNfse even though the input holds a
            // single Cancelamento.
            nfsetipos.tcConfirmacaoCancelamento confirmacao = ((nfsetipos.tcCancelamentoNfse[])resposta.Item)[0].Confirmacao;
            Assert.Equal(2, confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento);
            Assert.Equal("202600000000007", confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            Assert.Equal("11222333000181", confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
            // DataHoraCancelamento from the input is read into DataHora with its time kept.
            Assert.Equal(new System.DateTime(2026, 12, 10, 11, 0, 0), confirmacao.DataHora);
        }
    }
}

/*
 * Shows one of two fixed legal texts, the terms of use or the privacy policy, in a borderless
 * window. The constructor picks the document, and LoadDocument fills the title, subtitle and
 * scrollable body from hard-coded strings. The window can be dragged from anywhere and closed with
 * Escape or the close glyph. Only the accept handler sets DialogResult to true, so a caller using
 * ShowDialog gets true for acceptance and false for every other way out.
 */
using System.Windows;
using System.Windows.Input;

namespace ALDADOR.UI.Views
{
    public partial class LegalDocumentWindow : Window
    {
        /// <summary>
        /// Defaults to the terms of use, so calling the constructor with no argument shows the
        /// terms. InitializeComponent must run first because LoadDocument writes into the named
        /// text blocks that it creates.
        /// </summary>
        public LegalDocumentWindow(LegalDocumentType docType = LegalDocumentType.TermsOfUse)
        {
            InitializeComponent();
            LoadDocument(docType);
        }

        /// <summary>
        /// This is public, so a caller can switch an open window to the other document. Each call
        /// overwrites the title, subtitle and body together, so nothing from the previous document
        /// is left on screen.
        /// </summary>
        public void LoadDocument(LegalDocumentType docType)
        {
            // Only TermsOfUse gets the terms; every other value of the enum falls through to the
            // privacy policy, not just the privacy value.
            if (docType == LegalDocumentType.TermsOfUse)
            {
                TxtDocTitle.Text = "Termos de Uso e Condições Gerais de Contratação";
                TxtDocSubtitle.Text = "ALDADOR Tecnologia • Em conformidade com o Código de Defesa do Consumidor (Art. 49)";
                TxtDocBody.Text = GetTermsOfUseText();
            }
            else
            {
                TxtDocTitle.Text = "Política de Privacidade e Proteção de Dados (LGPD)";
                TxtDocSubtitle.Text = "ALDADOR Tecnologia • Em conformidade com a Lei nº 13.709/2018";
                TxtDocBody.Text = GetPrivacyPolicyText();
            }
        }

        private void BtnClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Closes without setting DialogResult, so ShowDialog returns false, the same as
            // declining.
            Close();
        }

        private void BtnAccept_Click(object sender, RoutedEventArgs e)
        {
            // This is the only path that reports acceptance. Setting DialogResult requires a
            // window opened with ShowDialog; otherwise WPF throws InvalidOperationException.
            DialogResult = true;
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // The handler is attached to the window, and KeyDown bubbles up from whichever control
            // has focus, so Escape closes the window from anywhere inside it.
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // With WindowStyle None there is no title bar, so a left press anywhere on the window
            // drags it. DragMove throws when the button is not pressed, which is why the state is
            // checked first.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Returns a verbatim string, so every line break in the source becomes a line break in the
        /// displayed body. Any indentation would also show up, which is why the text lines start at
        /// the left margin, and a double quote inside the text would have to be written twice.
        /// </summary>
        private static string GetTermsOfUseText()
        {
            // The TextBlock shows this text as it is, with wrapping only; the headings, numbering
            // and list dashes are plain characters, not formatting.
            return @"TERMOS DE USO E CONDIÇÕES GERAIS DE CONTRATAÇÃO — ALDADOR

Última atualização: 09 de setembro de 2026
Versão: 2.1 — Em conformidade com a Lei Federal nº 8.078/1990 (Código de Defesa do Consumidor), Marco Civil da Internet (Lei 12.965/2014) e LGPD (Lei 13.709/2018).

1. APRESENTAÇÃO E ACEITAÇÃO DOS TERMOS
Estes Termos regem o acesso e utilização dos serviços oferecidos pela ALDADOR TECNOLOGIA LTDA através do plugin oficial para Autodesk Revit®, painéis web e APIs em nuvem. Ao criar uma conta ou contratar qualquer plano ou família, você declara ter lido e concordado integralmente com estes termos.

2. OBJETO E SERVIÇOS
A ALDADOR disponibiliza:
- Catálogo de Famílias Paramétricas BIM (.RFA) para arquitetura e engenharia;
- Biblioteca de Materiais e Texturas PBR de Alta Resolução;
- Ferramentas e Plugins Especializados de Engenharia (automação, dimensionamento e cálculos integrados ao Revit);
- Materiais e Tutoriais de Capacitação Profissional.

3. MODALIDADES DE ACESSO E CONTRATAÇÃO
3.1. Plano Gratuito (Free): Acesso ilimitado às famílias e materiais identificados com o selo GRÁTIS, sem custos ou necessidade de cartão.
3.2. Assinaturas Recorrentes (BIM Pro, BIM Premium e Módulos de Engenharia):
- Cartão de Crédito: Cobrança recorrente automatizada a cada 30 dias via processador seguro Mercado Pago. Cancelável a qualquer momento com 1 clique.
- PIX: Pagamento pré-pago de 30 dias corridos de acesso. Não gera cobrança automática futura no banco do usuário.
3.3. Compra Avulsa de Famílias (Pagamento Único / Acesso Vitalício):
- Permite adquirir famílias específicas individualmente.
- O acesso ao arquivo master é perpétuo e vitalício para a conta compradora, independentemente de possuir plano Pro ou de futuros cancelamentos.

4. DIREITO DE ARREPENDIMENTO E POLÍTICA DE REEMBOLSO (CDC - ART. 49)
Em estrito cumprimento ao Artigo 49 do Código de Defesa do Consumidor:
4.1. Prazo de 7 Dias: O Usuário tem o direito incondicional de solicitar o cancelamento com estorno integral de 100% dos valores pagos no prazo de até 7 (sete) dias corridos contados da confirmação da contratação de qualquer plano ou compra avulsa.
4.2. Como Solicitar: Basta enviar solicitação através de suporte@empresa.example informando o e-mail cadastrado.
4.3. Restituição: O estorno é realizado via PIX em até 2 dias úteis ou via cancelamento da cobrança na fatura do cartão de crédito. Em caso de estorno de compra avulsa, a licença comercial da família correspondente é revogada.
4.4. Cancelamento de Renovações: Pode ser realizado a qualquer momento no plugin sem multas ou taxas. O acesso permanece ativo até o término do ciclo de 30 dias já quitado.

5. PROPRIEDADE INTELECTUAL E ASSINATURA FORENSE DIGITAL
5.1. Licença de Uso: A ALDADOR concede licença pessoal, não exclusiva e intransferível para incorporar as famílias em projetos comerciais e executivos de arquitetura e engenharia.
5.2. Marcação Forense Antipirataria (VELLETRO1): O Usuário declara-se expressamente ciente de que cada arquivo .RFA baixado contém uma assinatura digital forense (identificador de distribuição VELLETRO1) vinculando o download à sua conta para combate a vazamentos e pirataria.
5.3. Vedações: É expressamente proibido revender, sublicenciar, doar ou redistribuir os arquivos master brutos em sites, fóruns, redes sociais ou repositórios públicos concorrentes.

6. FORO E LEGISLAÇÃO
Aplica-se a legislação da República Federativa do Brasil, elegendo-se o foro do domicílio do consumidor.";
        }

        /// <summary>
        /// Built the same way as the terms text. The literal is a compile-time constant, so each
        /// call returns the same interned string instead of building a new one.
        /// </summary>
        private static string GetPrivacyPolicyText()
        {
            // Sections and lists are plain text here too. Changing the wording means editing this
            // literal, because the text is not loaded from a file or resource.
            return @"POLÍTICA DE PRIVACIDADE E PROTEÇÃO DE DADOS PESSOAIS — ALDADOR

Última atualização: 09 de setembro de 2026
Versão: 2.1 — Em estrito cumprimento à Lei Geral de Proteção de Dados Pessoais (LGPD — Lei Federal nº 13.709/2018).

1. INTRODUÇÃO E COMPROMISSO
A ALDADOR TECNOLOGIA LTDA assume compromisso permanente com a privacidade, transparência e segurança no tratamento dos dados pessoais de seus usuários.

2. BASES LEGAIS DO TRATAMENTO (ART. 7º DA LGPD)
O tratamento de dados é realizado estritamente sob as seguintes bases legais:
- Consentimento (Art. 7º, I) manifestado no cadastro;
- Cumprimento de Obrigação Legal e Fiscal (Art. 7º, II) para escrituração contábil e emissão de Notas Fiscais Eletrônicas;
- Execução de Contrato (Art. 7º, V) para liberação de acesso às famílias e processamento de assinaturas;
- Legítimo Interesse (Art. 7º, IX) para proteção de direitos autorais via marcação forense e segurança antifraude.

3. DADOS PESSOAIS COLETADOS
- Cadastro: Nome Completo, E-mail, Senha criptografada e Telefone.
- Faturamento/Fiscal: CPF/CNPJ e Endereço Completo (exigidos para emissão de Nota Fiscal e prevenção à fraude por órgãos reguladores).
- Dados de Pagamento: Gerenciados diretamente pelo gateway regulado Mercado Pago sob certificação PCI-DSS Level 1. A ALDADOR nunca armazena o número do cartão nem o código de segurança (CVV).
- Auditoria Forense: Registro de data, ID de distribuição de famílias (distribution_id) e versão do software para combate à pirataria.

4. COMPARTILHAMENTO DE DADOS
A ALDADOR não comercializa dados de seus usuários. O compartilhamento restringe-se a provedores essenciais:
- Supabase / AWS (infraestrutura de banco de dados e arquivos com certificações SOC 2 e ISO 27001);
- Mercado Pago (processamento de cobrança bancária);
- Autoridades Fiscais mediante obrigação legal.

5. SEGURANÇA DA INFORMAÇÃO
- Todas as conexões utilizam tráfego criptografado HTTPS / TLS 1.3;
- Dados em repouso armazenados com criptografia padrão AES-256;
- Senhas protegidas por algoritmos de dispersão irreversíveis (hash bcrypt/Argon2).

6. DIREITOS DO TITULAR (ART. 18 DA LGPD)
O Usuário pode solicitar a qualquer momento:
- Acesso e confirmação da existência de seus dados;
- Correção de dados na aba Perfil do plugin;
- Eliminação/exclusão definitiva de sua conta mediante solicitação ao Encarregado de Dados (ressalvada a guarda de registros fiscais obrigatórios por 5 anos perante a Receita Federal).

7. CANAL DE ATENDIMENTO DO ENCARREGADO (DPO)
Dúvidas ou solicitações relativas à privacidade podem ser encaminhadas diretamente ao Encarregado de Proteção de Dados:
E-mail: privacidade@empresa.example ou suporte@empresa.example.";
        }
    }
}

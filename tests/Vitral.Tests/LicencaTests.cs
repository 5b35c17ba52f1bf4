/*
 * Exercises Licenca against the stub server that Ambiente starts, which refuses every purchase,
 * code and e-mail. The tests check that each refusal comes back as the server's error text and
 * leaves no license file behind. The signature tests use a token of the right shape signed with a
 * fresh P-256 key. The trial tests plant the stored start date directly.
 */
using System.Security.Cryptography;
using System.Text;
using Vitral.Services;

namespace Vitral.Tests;

public class LicencaTests
{
    static readonly string Arquivo = Path.Combine(Ambiente.Dados, "Vitral", "licenca.txt");

    /// <summary>
    /// Standard base64 made URL-safe, with the padding removed. Forjada uses it for both parts of
    /// its token.
    /// </summary>
    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Formato certo, assinada por uma chave qualquer: não é a do Vitral.</summary>
    static string Forjada()
    {
        var carga = B64Url(Encoding.UTF8.GetBytes("{\"p\":\"vitral\",\"e\":\"ana@exemplo.com\"}"));
        using var outra = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature covers the ASCII bytes of the encoded payload, not the decoded JSON. The
        // key is thrown away, so no signature made with it can ever match.
        return carga + "." + B64Url(outra.SignData(Encoding.ASCII.GetBytes(carga), HashAlgorithmName.SHA256));
    }

    [Fact]
    public async Task Resgatar_e_Restaurar_devolvem_a_recusa_do_servidor_sem_gravar_licenca()
    {
        // These exact strings are the stub's 404 messages for a non-empty codigo and a non-empty
        // email.
        Assert.Equal("O código \"VTRL-AAAAA-BBBBB-CCCCC\" não existe ou já foi usado.", await Licenca.Resgatar("VTRL-AAAAA-BBBBB-CCCCC"));
        Assert.Equal("Nenhuma compra encontrada para ana@exemplo.com.", await Licenca.Restaurar("ana@exemplo.com"));
        Assert.False(File.Exists(Arquivo));
        Assert.False(Licenca.Ativa);
    }

    [Fact]
    public async Task Comprar_devolve_o_erro_do_checkout()
    {
        var erro = await Licenca.Comprar(null, CancellationToken.None);
        Assert.StartsWith("Pagamento indisponível", erro);
        Assert.False(Licenca.Ativa);
    }

    [Fact]
    public void Valida_recusa_licenca_malformada_e_assinatura_que_nao_confere()
    {
        // Three malformed tokens, each expected to fail: no dot, two dots, and characters outside
        // base64url.
        Assert.False(Licenca.Valida("sem-ponto", out _));
        Assert.False(Licenca.Valida("a.b.c", out _));
        Assert.False(Licenca.Valida("!!.??", out _));
        Assert.False(Licenca.Valida(Forjada(), out var email));
        Assert.Null(email);
    }

    [Fact]
    public void Gravar_recusa_licenca_que_nao_verifica()
    {
        bool mudou = false;
        Action marca = () => mudou = true;
        Licenca.Mudou += marca;
        // Mudou is hooked to prove that a rejected license raises no change event. The finally
        // block unhooks it so the static event does not carry over into other tests.
        try { Assert.False(Licenca.Gravar(Forjada())); }
        finally { Licenca.Mudou -= marca; }
        Assert.False(mudou);
        Assert.False(File.Exists(Arquivo));
    }

    [Theory]
    [InlineData(-2.9, 5, false)]
    [InlineData(-8, 0, true)]
    [InlineData(3, 7, false)]   // início no futuro (relógio adiantado) vale como agora
    public void Teste_conta_os_dias_inteiros_desde_o_inicio_guardado(double inicio, int restantes, bool acabou)
    {
        // The start is stored as DateTime.ToBinary text in Vitral/.i. Started 2.9 days ago expects
        // 5 days left, so only whole days count against a 7-day trial (7 − 2 = 5). Started 8 days
        // ago expects 0 left and an ended trial. Three days in the future expects 7 left.
        Ambiente.Gravar(Path.Combine("Vitral", ".i"), DateTime.UtcNow.AddDays(inicio).ToBinary().ToString());
        Assert.Equal(restantes, Licenca.DiasRestantes);
        Assert.Equal(acabou, Licenca.TesteAcabou);
    }
}

/*
 * Pins down three static helpers of EvratorWatcher. Ler turns a notification type and its content,
 * plain text or JSON, into a title, a text and a link. Titulo maps a type to a heading. Endereco
 * turns a link into an address on the site. The expected tuples trace which author and body fields
 * Ler prefers when several are present.
 */
using Vitral.Services;

namespace Vitral.Tests;

public class EvratorTests
{
    [Fact]
    public void Ler_texto_simples_fica_sob_o_titulo_do_tipo()
    {
        // Plain text is trimmed, the heading comes from the type alone and there is no link.
        Assert.Equal(("Comentário", "Que foto!", (string?)null), EvratorWatcher.Ler("POST_COMMENT", "  Que foto!  "));
    }

    [Fact]
    public void Ler_objeto_pega_autor_texto_titulo_e_link()
    {
        // actor vem antes de sender, user e from; o texto sai do primeiro campo de corpo presente
        Assert.Equal(("Bia curtiu", "na sua foto", "/post/9"),
            EvratorWatcher.Ler("COMMENT_LIKE", """{"from":{"name":"Caio"},"actor":{"displayName":"Bia","name":"b"},"message":"na sua foto","link":"/post/9"}"""));
        // Here sender outranks from, so Caio wins over Davi. The expected title for CHAT_MESSAGE
        // is the bare author name, while COMMENT_LIKE above puts a verb after it.
        Assert.Equal(("Caio", "oi", (string?)null),
            EvratorWatcher.Ler("CHAT_MESSAGE", """{"sender":{"username":"Caio"},"from":{"name":"Davi"},"text":"oi"}"""));
        // sem objeto de autor, os nomes planos; com título e autor mas sem corpo, o autor vira o texto
        Assert.Equal(("Edu começou a seguir você", "", (string?)null), EvratorWatcher.Ler("NEW_FOLLOW", """{"actorName":"Edu"}"""));
        // An explicit title field replaces the author-based title. The user's name becomes the
        // text because no body field is present, and an https URL on the domain is kept as given.
        Assert.Equal(("Boss chegou", "Fábio", "https://www.evrator.example/e/1"),
            EvratorWatcher.Ler("EVENT", """{"title":"Boss chegou","user":{"name":"Fábio"},"url":"https://www.evrator.example/e/1"}"""));
    }

    [Fact]
    public void Ler_json_quebrado_mostra_o_texto_cru()
    {
        // Unclosed JSON falls back to the raw content, shown under the type's heading.
        Assert.Equal(("Mensagem nova", "{\"text\": \"oi", (string?)null), EvratorWatcher.Ler("MESSAGE", "{\"text\": \"oi"));
    }

    [Fact]
    public void Titulo_segue_a_ordem_de_precedencia()
    {
        // FRIEND_MESSAGE expects the message heading rather than friendship, and friend_like
        // expects friendship rather than a like. These cases fix which category wins when a type
        // fits two of them. Lowercase input must match too, and null gives the generic heading.
        Assert.Equal("Mensagem nova", EvratorWatcher.Titulo("FRIEND_MESSAGE"));
        Assert.Equal("Amizade", EvratorWatcher.Titulo("friend_like"));
        Assert.Equal("Curtida", EvratorWatcher.Titulo("COMMENT_REACTION"));
        Assert.Equal("Comentário", EvratorWatcher.Titulo("MENTION_COMMENT"));
        Assert.Equal("Zions e compras", EvratorWatcher.Titulo("ORDER_PAID"));
        Assert.Equal("Conquista", EvratorWatcher.Titulo("TROPHY"));
        Assert.Equal("Evrator", EvratorWatcher.Titulo(null));
    }

    [Fact]
    public void Endereco_so_aceita_https_no_dominio_e_junta_os_relativos()
    {
        var site = EvratorWatcher.Site;
        Assert.Equal("https://evrator.example/p/1", EvratorWatcher.Endereco("https://evrator.example/p/1"));
        Assert.Equal("https://loja.evrator.example/x", EvratorWatcher.Endereco("https://loja.evrator.example/x"));
        // Each of these is rejected and falls back to the notifications page: plain http, a host
        // that only starts with the domain, and a domain that appears only in the query.
        foreach (var ruim in new[] { "http://www.evrator.example/p", "https://evrator.example.golpe.com/p", "https://golpe.example/?evrator.example" })
            Assert.Equal(site + "/notifications", EvratorWatcher.Endereco(ruim));
        Assert.Equal(site + "/notifications", EvratorWatcher.Endereco(null));
        // A relative path is joined to Site with a single slash, whether or not it has a leading
        // one.
        Assert.Equal(site + "/post/9", EvratorWatcher.Endereco("post/9"));
        Assert.Equal(site + "/post/9", EvratorWatcher.Endereco("/post/9"));
    }
}

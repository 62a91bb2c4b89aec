/*
 * Chooses between English and Brazilian Portuguese text by the game's current language. It also
 * registers a token in both languages and broadcasts a chat message built from a token and
 * parameter strings.
 */
using System.Globalization;
using RoR2;

namespace SelriVo;

internal static class Loc
{
    public const string PtBr = "pt-BR";
    public static readonly CultureInfo PtCulture = CultureInfo.GetCultureInfo(PtBr);
    public static readonly CultureInfo EnCulture = CultureInfo.InvariantCulture;
    public static bool IsPt => Language.currentLanguageName == PtBr;

    /// <summary>
    /// Any language other than exactly pt-BR gets the English string.
    /// </summary>
    public static string T(string en, string pt) => IsPt ? pt : en;

    // Registra o token no idioma fallback (en) e em pt-BR.
    public static void Add(string token, string en, string pt)
    {
        R2API.LanguageAPI.Add(token, en);
        R2API.LanguageAPI.Add(token, pt, PtBr);
    }

    public static void Broadcast(string token, params string[] args) => Chat.SendBroadcastChat(new Chat.SimpleChatMessage
    {
        baseToken = token,
        paramTokens = args,
    });
}

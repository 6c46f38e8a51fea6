/*
 * Chooses the word set for the game's current language and gives it to the card, badge and viewer
 * code. Three fixed Words instances hold the texts. Current reads the language again on every
 * access, so a change of language shows on the next read. Viewer and ModelWords both go through
 * Current. Tab turns a kit kind key into its label, and IsLatin tells whether a text uses only
 * Latin letters.
 */
using System;
using System.Linq;
using SI.Translation;

namespace FMActionLink.Kits
{
    /// <summary>The words of one language: the viewer's, the badge's and the model buttons'.</summary>
    internal sealed class Words
    {
        public string Title, OfficialKit, Official;
        public string Home, Away, Third, GkHome, GkAway, GkThird;
        public string CardModelTooltip, Mannequin, ViewerModelTooltip, Original;
        public string LightTooltip, Hint, Studio, Day, Night, Soft, Dramatic;
    }

    /// <summary>The words the card, the badge and the viewer show, in the game's language:
    /// English, Portuguese or Simplified Chinese, English for any other.</summary>
    internal static class Texts
    {
        /// <summary>
        /// Each set has to fill every field, because a field left out stays null and that label
        /// would come out null.
        /// </summary>
        private static readonly Words English = new()
        {
            Title = "Club kits", OfficialKit = "The game's own licensed kit", Official = "Official",
            Home = "Home", Away = "Away", Third = "Third", GkHome = "GK home", GkAway = "GK away", GkThird = "GK third",
            CardModelTooltip = "Model the card's kits are drawn on (click to change)", Mannequin = "Mannequin",
            ViewerModelTooltip = "Model: eKit or original", Original = "Original",
            LightTooltip = "Lighting (click to change)",
            Hint = "Drag to turn · wheel to zoom · double click to reset · Esc to close",
            Studio = "Studio", Day = "Day", Night = "Night", Soft = "Soft", Dramatic = "Dramatic",
        };

        private static readonly Words Portuguese = new()
        {
            Title = "Equipamentos do clube", OfficialKit = "Equipamento oficial licenciado do jogo", Official = "Oficial",
            Home = "Principal", Away = "Alternativo", Third = "Terceiro", GkHome = "GR principal", GkAway = "GR alternativo", GkThird = "GR terceiro",
            CardModelTooltip = "Modelo em que os equipamentos do cartão são desenhados (clique para mudar)", Mannequin = "Manequim",
            ViewerModelTooltip = "Modelo: eKit ou original", Original = "Original",
            LightTooltip = "Iluminação (clique para mudar)",
            Hint = "Arraste para rodar · roda para ampliar · duplo clique para repor · Esc para fechar",
            Studio = "Estúdio", Day = "Dia", Night = "Noite", Soft = "Suave", Dramatic = "Dramática",
        };

        private static readonly Words Chinese = new()
        {
            Title = "俱乐部球衣", OfficialKit = "游戏自带的授权球衣", Official = "官方",
            Home = "主场", Away = "客场", Third = "第三", GkHome = "门将主场", GkAway = "门将客场", GkThird = "门将第三",
            CardModelTooltip = "卡片球衣所用的模型（点击切换）", Mannequin = "人台",
            ViewerModelTooltip = "模型：eKit 或原版", Original = "原版",
            LightTooltip = "灯光（点击切换）",
            Hint = "拖动旋转 · 滚轮缩放 · 双击复位 · Esc 关闭",
            Studio = "影棚", Day = "白天", Night = "夜晚", Soft = "柔和", Dramatic = "戏剧",
        };

        /// <summary>Matched on the language's code or name as the game reports it. Reading it can
        /// throw, which gives English.</summary>
        public static Words Current
        {
            get
            {
                string language;
                // Trimming and lower-casing let "PT-BR" or " Portuguese" match. A null language or
                // one that throws gives the empty string, which matches no test below and so falls
                // to English.
                try { language = TranslationManager.CurrentLanguage?.Trim().ToLowerInvariant() ?? ""; }
                catch { language = ""; }
                // For example "pt-br" and "pt" start with "pt", and "português" lower-cased starts
                // with "portugu".
                if (language.StartsWith("pt") || language.StartsWith("portugu"))
                    return Portuguese;
                // Any "zh" code matches, so "zh-tw" also gets the Simplified Chinese words. A name
                // containing "chinese" or starting with "中文" matches as well.
                if (language.StartsWith("zh") || language.Contains("chinese") || language.StartsWith("中文"))
                    return Chinese;
                return English;
            }
        }

        /// <summary>
        /// The same as Current, so it is read afresh each time rather than kept.
        /// </summary>
        public static Words Viewer => Current;

        /// <summary>The card's model button tooltip, the mannequin's name, the viewer's model button
        /// tooltip and the original model's name.</summary>
        public static (string CardTooltip, string Mannequin, string ViewerTooltip, string Original) ModelWords
        {
            get
            {
                // Current is read once, so all four words come from the same language even if it
                // changes during the call.
                var words = Current;
                return (words.CardModelTooltip, words.Mannequin, words.ViewerModelTooltip, words.Original);
            }
        }

        /// <summary>
        /// The match is exact and case-sensitive. A kind not listed, or "Home" with a capital,
        /// comes back as the key itself, so "training" shows as "training".
        /// </summary>
        public static string Tab(Words words, string kind) => kind switch
        {
            "home" => words.Home,
            "away" => words.Away,
            "third" => words.Third,
            "gk_home" => words.GkHome,
            "gk_away" => words.GkAway,
            "gk_third" => words.GkThird,
            _ => kind,
        };

        /// <summary>True when every letter is of the Latin script.</summary>
        public static bool IsLatin(string text) =>
            text.Where(char.IsLetter).All(c => c < 0x250 || (c >= 0x1E00 && c <= 0x1EFF));
    }
}

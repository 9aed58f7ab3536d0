/*
 * Defines two enums: the AI image services that can be chosen, and the art styles offered for
 * generated portraits.
 */
namespace ArtAIColonistAvatars
{
    public enum AiProvider
    {
        Gemini,
        OpenAI,
        Pollinations,
        Stability,
        Grok,
    }

    /// <summary>Art styles offered for generation.</summary>
    public enum ArtStyle
    {
        SemiRealistic,
        Anime,
        PixelArt,
        OilPainting,
        Watercolor,
        ComicBook,
        DarkFantasy,
    }
}

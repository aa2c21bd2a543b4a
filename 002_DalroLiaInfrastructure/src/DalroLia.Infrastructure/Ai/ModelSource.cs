namespace DalroLia.Infrastructure.Ai;

/// <summary>Anbieter, deren Modelllisten der Katalog lädt.</summary>
public enum ModelSource
{
    Anthropic,
    Xai,
    Groq,
    OpenAiCompatible,
}

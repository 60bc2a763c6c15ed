namespace CYRIVIA.Application.DTOs.Production;

/// <summary>Soy ağacında düğümün yönü: kaynak (yukarı akış) ya da kullanım (aşağı akış).</summary>
public enum LineageDirection
{
    Upstream,
    Downstream
}

namespace QualaTec.Core.Navigation;

/// <summary>Верхняя навигация.</summary>
public enum AppSection
{
    /// <summary>Приём / выдача — сканирование, главная.</summary>
    Issue,
    /// <summary>Склад — заказы на выдачу (локальный кэш «На складе»).</summary>
    Warehouse,
    /// <summary>
    /// CreateOrder and Receiving have NavigationPage members of the same name.
    /// </summary>
    CreateOrder,
    Receiving
}

namespace QualaTec.App.ViewModels;

/// <summary>Строка в предпросмотре созданного заказа.</summary>
public sealed class CreateOrderCartExtraLine
{
	public required string Label { get; init; }
}

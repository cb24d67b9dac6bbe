/*
 * Wraps one additional-service option from the order as a bindable wizard row holding the checkbox
 * state, quantity text and a fee label. Selection and quantity changes call the supplied callback
 * unless SetSelectionSilent is running, so restoring a saved state does not count as a user edit.
 * ApplyCatalogPrices refreshes the price for a matching code, and ToSelectionOrNull turns a
 * selected row into an order selection.
 */
using QualaTec.Core.Orders;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QualaTec.App.ViewModels;

/// <summary>Одна доп. услуга в визарде (чекбокс, стоимость, кол-во).</summary>
public partial class CreateOrderExtraServiceItem : ObservableObject
{
	private readonly System.Action _onUserChanged;
	private bool _suppressNotify;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(ShowQuantity))]
	private bool _isSelected;

	[ObservableProperty]
	private string _quantityText = "1";

	[ObservableProperty]
	private string _feeLabel = string.Empty;

	public CreateOrderExtraServiceItem(
		OrderAdditionalServiceOption option,
		System.Action onUserChanged)
	{
		System.ArgumentNullException.ThrowIfNull(option);

		// A null callback becomes a no-op, so the change handlers can call it without a check.
		_onUserChanged = onUserChanged ?? (() => { });
		Code = option.Code;
		Name = option.Name;
		ParameterCode = option.ParameterCode ?? string.Empty;
		UnitHint = option.QuantityUnitHint;
		CatalogUnitPrice = option.Price;
		// Backing fields are set directly, so construction does not run the change handlers or the
		// callback.
		_isSelected = option.Selected;
		_quantityText = string.IsNullOrWhiteSpace(option.ParameterValue) ? "1" : option.ParameterValue;
		_feeLabel = FormatFee(option.Price);
	}

	public string Code { get; }
	public string Name { get; }
	public string ParameterCode { get; }
	public string UnitHint { get; }
	public decimal CatalogUnitPrice { get; private set; }

	/// <summary>Показывать поле количества для кол-вовой услуги.</summary>
	public bool ShowQuantity => IsSelected && !string.IsNullOrWhiteSpace(ParameterCode);

	public void ApplyCatalogPrices(OrderAdditionalServiceOption option)
	{
		// Options with another code are ignored; case is ignored, so "ABC" matches "abc".
		if (!string.Equals(option.Code, Code, System.StringComparison.OrdinalIgnoreCase))
			return;

		CatalogUnitPrice = option.Price;
		FeeLabel = FormatFee(option.Price);
	}

	public void SetSelectionSilent(bool selected, string? quantity)
	{
		_suppressNotify = true;
		try
		{
			IsSelected = selected;
			if (!string.IsNullOrWhiteSpace(quantity))
				QuantityText = quantity;
		}
		finally
		{
			// Reset in finally, so an exception from a change handler cannot leave notifications
			// suppressed.
			_suppressNotify = false;
		}
	}

	public OrderAdditionalServiceSelection? ToSelectionOrNull()
	{
		if (!IsSelected)
			return null;

		// Trimmed; for example " 3 " gives "3", and blank or null gives "1".
		var qty = QuantityText?.Trim();
		if (string.IsNullOrWhiteSpace(qty))
			qty = "1";

		return new OrderAdditionalServiceSelection
		{
			Alias = Code,
			ParameterValue = qty
		};
	}

	private static string FormatFee(decimal price)
	{
		// Zero or negative prices show a dash instead of an amount.
		if (price <= 0)
			return "—";

		return CreateOrderWizard.FormatMoneyRub(price);
	}

	partial void OnIsSelectedChanged(bool value)
	{
		if (!_suppressNotify)
			_onUserChanged();
	}

	partial void OnQuantityTextChanged(string value)
	{
		// Quantity edits on an unselected row do not notify.
		if (!_suppressNotify && IsSelected)
			_onUserChanged();
	}
}

using System.Windows.Controls;

namespace QualaTec.App.Controls;

/// <summary>Карточка «В заказ» для экрана создания (зеркало тарифа на главной).</summary>
public partial class CreateOrderCartPanel : UserControl
{
    /// <summary>
    /// Layout and texts come entirely from the shared Cart* styles, so this class holds no logic.
    /// </summary>
    public CreateOrderCartPanel()
    {
        InitializeComponent();
    }
}

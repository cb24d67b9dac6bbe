namespace QualaTec.App.ViewModels;

/// <summary>
/// Страница, принимающая ввод сканера-клавиатуры вне полей ввода (приём/выдача, приёмка);
/// главное окно передаёт ей клавиши одним путём.
/// </summary>
public interface IBarcodeWedgeInput
{
    bool HasWedgeInput { get; }

    void AppendWedgeChar(char ch);

    void RemoveLastWedgeChar();

    Task CommitWedgeInputAsync();
}

using System.Globalization;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Transfer;
using FTPRushMaui.Extensions;

namespace FTPRushMaui.Converter;

/// <summary>
/// A one-way converter from a bound T; any other value converts to null.
/// </summary>
public class FuncConverter<T>(Func<T, object> convert) : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is T t ? convert(t) : null;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// A selected row is highlighted.
/// </summary>
public class BackGroundColorConverter() : FuncConverter<bool>(selected => selected ? Color.FromArgb("#CCE4F7") : Colors.White);

public class NegateBooleanConverter() : FuncConverter<bool>(b => !b);

/// <summary>
/// Percent is 0..1.
/// </summary>
public class PercentConverter() : FuncConverter<double>(p => $"{p * 100:0}%");

public class RushFileInfoToImageConverter() : FuncConverter<RushFileInfo>(f => ImageManager.GetImage(f));

/// <summary>
/// Folders show no size.
/// </summary>
public class SizeConverter() : FuncConverter<RushFileInfo>(f => f.Dir ? string.Empty : f.Size.FormatBytes());

public class DateConverter() : FuncConverter<RushFileInfo>(f => f.Name == ".." ? string.Empty : f.Date.ToString("yyyy-MM-dd HH:mm"));

/// <summary>
/// The parent folder entry ".." cannot be selected, so its check box is hidden.
/// </summary>
public class RushFileInfoToVisibleConverter() : FuncConverter<RushFileInfo>(f => f.Name != "..");

public class ServerToImageConverter() : FuncConverter<Server>(s => ImageManager.GetImage(s));

public class TransferItemToImageConverter() : FuncConverter<TransferItem>(t => ImageManager.GetImage(t));

/// <summary>
/// The progress bar shows only while the item transfers.
/// </summary>
public class TransferItemToProgressVisibleConverter() : FuncConverter<TransferItem>(t => t.TransferState == TransferState.Transfering);

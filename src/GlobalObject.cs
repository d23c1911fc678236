/// <summary>
/// Shared separator characters and date/time format strings. For one moment, dateFormat gives
/// "2020-03-05 14:07:09", shtDateFormat "2020.03.05" and LongdateFormat "202003051407090000", with
/// four fraction-of-second digits at the end.
/// </summary>
public class GlobalObject
{
    public const char chrSptComma = ',';
    public const char chrSpt1 = '^';
    public const char chrSpt2 = '#';
    public const char chrSpt3 = '&';
    public const char chrSpt4 = '=';
    public const char chrSpt5 = '❦';

    public const string dateFormat = "yyyy-MM-dd HH:mm:ss";
    public const string shtDateFormat = "yyyy.MM.dd";
    public const string lngDateFormat = "yyyy.MM.dd HH:mm";
    public const string shtDateFormatWithHyphen = "yyyy-MM-dd";

    public const string DateTimeMinValue = "1900-01-01";
    public const string DateTimeWithChinese = "yyyy年MM月dd日";

    public const string LongdateFormat = "yyyyMMddHHmmssffff";
}

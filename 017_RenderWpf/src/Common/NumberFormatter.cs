using System;
using System.Globalization;

namespace Render.Wpf.Common
{
    public static class NumberFormatter
    {
        // Кэшированный NumberFormatInfo с space как разделителем тысяч
        private static readonly NumberFormatInfo FormatInfo = new NumberFormatInfo
        {
            NumberDecimalSeparator = ",",
            NumberGroupSeparator = " ",  // Space для разделения тысяч
            NumberGroupSizes = new[] { 3 }
        };

        /// <summary>
        /// Форматирует цену с умным округлением в зависимости от значения
        /// </summary>
        public static string FormatPrice(decimal price, int? precision = null)
        {
            if (precision.HasValue)
            {
                // Если указана точность, используем её но с группировкой тысяч
                var truncatedValue = TruncateDecimal(price, precision.Value);
                return FormatWithGrouping(truncatedValue, precision.Value);
            }

            var decimals = GetRequiredPriceDecimals(price);
            return FormatWithGrouping(price, decimals); // Используем цену без усечения, так как нужны все значащие десятичные
        }

        /// <summary>
        /// Определяет количество знаков после запятой на основе точности цены
        /// </summary>
        private static int GetRequiredPriceDecimals(decimal price)
        {
            // Zero always shows two decimals, "0,00".
            if (price == 0)
                return 2;

            var absPrice = Math.Abs(price);

            // Для больших чисел показываем основную часть
            if (absPrice >= 1000)
                return 0;           // 116 460 (без .00)

            // Для чисел от 1 до 999 - показываем .XX (достаточно для большинства случаев)
            if (absPrice >= 1)
                return 2;           // 50,95, 123,45, 999,99

            // Для чисел меньше 1 - анализируем разрядность
            var priceStr = absPrice.ToString(CultureInfo.InvariantCulture);
            var dotIndex = priceStr.IndexOf('.');

            if (dotIndex < 0)
                return 2; // Fallback для целых чисел

            var decimalPart = priceStr.Substring(dotIndex + 1);
            
            // Подсчитываем количество нулей в начале десятичной части
            var leadingZeros = 0;
            foreach (var c in decimalPart)
            {
                if (c == '0')
                    leadingZeros++;
                else
                    break;
            }

            // Определяем сколько знаков нужно показать:
            // - Для 0.45368 → leadingZeros=0 → 0+4=4 знака (0,4537)
            // - Для 0.000999 → leadingZeros=3 → 3+4=7 знаков
            // - Для 0.0000123 → leadingZeros=4 → 4+4=8 знаков
            
            var requiredDecimals = leadingZeros + 4;
            
            // Также учитываем реальную точность числа - показываем как минимум столько знаков,
            // сколько они содержат значимых цифр
            var actualDecimalDigits = decimalPart.Length;
            
            // Never shows fewer digits than the value holds; e.g. 0.0012345678 has 2 leading
            // zeros, so 6 required, but 10 actual digits win.
            return Math.Max(requiredDecimals, actualDecimalDigits);
        }

        /// <summary>
        /// Вспомогательный метод для форматирования числа с группировкой тысяч
        /// </summary>
        private static string FormatWithGrouping(decimal value, int decimals)
        {
            // Создаем строку формата с группировкой тысяч (пробелом)
            var format = decimals > 0 
                ? "#,##0." + new string('0', decimals)  // Группировка тысяч и заданное число знаков после запятой
                : "#,##0";                           // Только целые числа с группировкой
            
            // Format strings round to the requested decimals rather than truncate, unlike the
            // precision path above.
            return value.ToString(format, FormatInfo);
        }

        /// <summary>
        /// Форматирует количество монет с сокращениями K/M/B (для горизонтального режима)
        /// </summary>
        public static string FormatQuantity(decimal quantity)
        {
            var absQuantity = Math.Abs(quantity);

            if (absQuantity >= 1_000_000_000)
            {
                // Truncation toward zero means 1 999 999 999 shows "1,9B" and never rounds up to
                // "2B".
                var value = TruncateDecimal(quantity / 1_000_000_000m, 1);
                return FormatWithSuffix(value, "B");
            }

            if (absQuantity >= 1_000_000)
            {
                var value = TruncateDecimal(quantity / 1_000_000m, 1);
                return FormatWithSuffix(value, "M");
            }

            if (absQuantity >= 1_000)
            {
                var value = TruncateDecimal(quantity / 1_000m, 1);
                return FormatWithSuffix(value, "K");
            }

            // Для малых чисел простое округление без форматирования нулей
            var smallValue = TruncateDecimal(quantity, 1);
            if (smallValue == 0) return "0";
            return FormatDecimalSimple(smallValue);
        }

        /// <summary>
        /// Форматирует количество монет с указанным количеством знаков после запятой (для горизонтального режима)
        /// </summary>
        /// <param name="quantity">Количество монет</param>
        /// <param name="decimalPlaces">Количество знаков после запятой для малых чисел</param>
        public static string FormatQuantity(decimal quantity, int decimalPlaces)
        {
            // A negative count falls back to the one-decimal overload.
            if (decimalPlaces < 0) return FormatQuantity(quantity); // Старое поведение для отрицательных значений
            
            var absQuantity = Math.Abs(quantity);

            if (absQuantity >= 1_000_000_000)
            {
                var value = TruncateDecimal(quantity / 1_000_000_000m, decimalPlaces);
                return FormatWithSuffix(value, "B");
            }

            if (absQuantity >= 1_000_000)
            {
                var value = TruncateDecimal(quantity / 1_000_000m, decimalPlaces);
                return FormatWithSuffix(value, "M");
            }

            if (absQuantity >= 1_000)
            {
                var value = TruncateDecimal(quantity / 1_000m, decimalPlaces);
                return FormatWithSuffix(value, "K");
            }

            // Для малых чисел используем указанное количество знаков
            var smallValue = TruncateDecimal(quantity, decimalPlaces);
            if (smallValue == 0) return "0";
            
            // Для знака 0 используем простое целочисленное форматирование
            if (decimalPlaces == 0)
            {
                // The cast drops nothing because the value is already truncated to a whole number;
                // no group separator is used here, unlike FormatTickQuantity.
                return ((long)smallValue).ToString();
            }
            
            return FormatDecimalSimple(smallValue);
        }

        /// <summary>
        /// Форматирует долларовое значение с сокращениями K/M/B (для вертикального режима)
        /// </summary>
        public static string FormatDollarQuantity(decimal dollarValue)
        {
            var absValue = Math.Abs(dollarValue);

            if (absValue >= 1_000_000_000)
            {
                var value = TruncateDecimal(dollarValue / 1_000_000_000m, 1);
                return "$" + FormatWithSuffix(value, "B");
            }

            if (absValue >= 1_000_000)
            {
                var value = TruncateDecimal(dollarValue / 1_000_000m, 1);
                return "$" + FormatWithSuffix(value, "M");
            }

            if (absValue >= 1_000)
            {
                var value = TruncateDecimal(dollarValue / 1_000m, 1);
                return "$" + FormatWithSuffix(value, "K");
            }

            // Для чисел >= 10$ убираем десятичные знаки вообще
            if (absValue >= 10)
            {
                // Values from 10 to 999 drop their fraction by truncation, e.g. 99.99 gives "$99".
                return "$" + TruncateDecimal(dollarValue, 0).ToString("0", FormatInfo);
            }

            // Для чисел < 10$ показываем до 1 знака после запятой, убирая нулевые десятичные
            var smallValue = TruncateDecimal(dollarValue, 1);
            if (smallValue == 0) return "$0";
            
            var formattedValue = FormatDecimalSimple(smallValue);
            return "$" + formattedValue;
        }

        /// <summary>
        /// Форматирует количество монет с сокращениями K/M/B, оптимизированное для тиковых значений (для горизонтального режима)
        /// </summary>
        public static string FormatTickQuantity(decimal quantity)
        {
            var absQuantity = Math.Abs(quantity);

            if (absQuantity >= 1_000_000_000)
            {
                var value = TruncateDecimal(quantity / 1_000_000_000m, 1);
                return FormatWithSuffix(value, "B");
            }

            if (absQuantity >= 1_000_000)
            {
                var value = TruncateDecimal(quantity / 1_000_000m, 1);
                return FormatWithSuffix(value, "M");
            }

            // Below 10 000 tick quantities are shown in full rather than as K, e.g. 9 500 stays
            // "9500".
            if (absQuantity >= 10_000)
            {
                var value = TruncateDecimal(quantity / 1_000m, 1);
                return FormatWithSuffix(value, "K");
            }

            // Для тиковых значений - больше знаков после запятой
            if (absQuantity >= 100)
            {
                // Для 100+ убираем десятичные знаки вообще
                return TruncateDecimal(quantity, 0).ToString("0", FormatInfo);
            }

            if (absQuantity >= 10)
            {
                return FormatDecimalSimple(TruncateDecimal(quantity, 1));
            }

            if (absQuantity >= 1)
            {
                return FormatDecimalSimple(TruncateDecimal(quantity, 2));
            }

            // Для очень малых чисел - один знак после запятой
            var smallValue = TruncateDecimal(quantity, 1);
            if (smallValue == 0) return "0";
            return FormatDecimalSimple(smallValue);
        }

        /// <summary>
        /// Форматирует количество монет с указанным количеством знаков после запятой, оптимизированное для тиковых значений (для горизонтального режима)
        /// </summary>
        /// <param name="quantity">Количество монет</param>
        /// <param name="decimalPlaces">Количество знаков после запятой для малых чисел</param>
        public static string FormatTickQuantity(decimal quantity, int decimalPlaces)
        {
            if (decimalPlaces < 0) return FormatTickQuantity(quantity); // Старое поведение для отрицательных значений
            
            var absQuantity = Math.Abs(quantity);

            if (absQuantity >= 1_000_000_000)
            {
                var value = TruncateDecimal(quantity / 1_000_000_000m, decimalPlaces);
                return FormatWithSuffix(value, "B");
            }

            if (absQuantity >= 1_000_000)
            {
                var value = TruncateDecimal(quantity / 1_000_000m, decimalPlaces);
                return FormatWithSuffix(value, "M");
            }

            if (absQuantity >= 10_000)
            {
                var value = TruncateDecimal(quantity / 1_000m, decimalPlaces);
                return FormatWithSuffix(value, "K");
            }

            // Для малых чисел используем указанное количество знаков
            var smallValue = TruncateDecimal(quantity, decimalPlaces);
            if (smallValue == 0) return "0";
            
            // Для знака 0 используем простое целочисленное форматирование
            if (decimalPlaces == 0)
            {
                // Formatted with FormatInfo, but the "0" pattern has no group separator, so 9500
                // prints as "9500".
                return ((long)smallValue).ToString("0", FormatInfo);
            }
            
            return FormatDecimalSimple(smallValue);
        }

        /// <summary>
        /// Форматирует число с суффиксом и убирает ненужные десятичные знаки
        /// </summary>
        private static string FormatWithSuffix(decimal value, string suffix)
        {
            var formatted = FormatDecimalSimple(value);
            return formatted + suffix;
        }

        /// <summary>
        /// Простое форматирование десятичного числа с группировкой без жесткой обрезки
        /// </summary>
        private static string FormatDecimalSimple(decimal value)
        {
            // Up to ten decimals are kept; the comma check then strips trailing zeros and a bare
            // comma, e.g. "2,50" becomes "2,5" and "3,0" becomes "3".
            var formatted = value.ToString("0.##########", FormatInfo);

            // Убираем trailing zeros после десятичной точки
            if (formatted.Contains(','))
            {
                formatted = formatted.TrimEnd('0').TrimEnd(',');
            }

            return formatted;
        }

        /// <summary>
        /// Усекает десятичное число до заданного количества знаков без округления
        /// </summary>
        private static decimal TruncateDecimal(decimal value, int decimals)
        {
            if (decimals < 0) decimals = 0;

            // Math.Pow goes through double, exact for the small powers of ten used here; e.g. 2
            // decimals gives multiplier 100, 1,239 → 123,9 → 123 → 1,23.
            var multiplier = (decimal)Math.Pow(10, decimals);
            return Math.Truncate(value * multiplier) / multiplier;
        }

        /// <summary>
        /// Определяет максимальное количество значащих десятичных знаков в числе
        /// </summary>
        public static int GetSignificantDecimals(decimal value)
        {
            // Counts digits after the point ignoring trailing zeros, e.g. 1.2500 gives 2; whole
            // numbers give 0.
            if (value == 0) return 0;

            // Преобразуем в строку и анализируем
            var str = value.ToString(CultureInfo.InvariantCulture);
            var dotIndex = str.IndexOf('.');

            if (dotIndex < 0) return 0;

            var decimalPart = str.Substring(dotIndex + 1);

            // Убираем trailing zeros и считаем значащие знаки
            decimalPart = decimalPart.TrimEnd('0');

            return decimalPart.Length;
        }
    }
}

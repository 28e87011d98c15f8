/*
 * Works with futures contract codes: it steps four-digit year-month codes forward or back, pulls
 * product, month and suffix parts out of contract strings, and builds or steps exchange-prefixed
 * symbols. Products in the odd-month set move two months per step instead of one. Malformed input
 * gives an empty string, not an exception.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Futures.Core.Data;

public static class ContractMonthHelper
{
	/// <summary>
	/// Lookups ignore case, so "SR" and "sr" both count as odd-month products.
	/// </summary>
	private static readonly HashSet<string> OddMonthProducts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "sr", "wh", "pm" };

	public static bool IsOddMonthOnly(string productId)
	{
		return OddMonthProducts.Contains(productId);
	}

	public static string NextContractMonth(string monthCode, string productId = "")
	{
		if (monthCode.Length != 4 || !int.TryParse(monthCode, out var code))
		{
			return "";
		}
		int year = code / 100;
		int month = code % 100;
		if (IsOddMonthOnly(productId))
		{
			// Example: "2411" for "sr" becomes month 13, which wraps to "2501".
			month += 2;
			if (month > 12)
			{
				month = 1;
				year++;
			}
		}
		else
		{
			month++;
			if (month > 12)
			{
				month = 1;
				year++;
			}
		}
		return $"{year:D2}{month:D2}";
	}

	public static string PreviousContractMonth(string monthCode, string productId = "")
	{
		if (monthCode.Length != 4 || !int.TryParse(monthCode, out var code))
		{
			return "";
		}
		int year = code / 100;
		int month = code % 100;
		if (IsOddMonthOnly(productId))
		{
			month -= 2;
			if (month < 1)
			{
				// Example: "2501" for "sr" drops to month -1, which is reset to 11 of the prior
				// year, giving "2411".
				month = 11;
				year--;
			}
		}
		else
		{
			month--;
			if (month < 1)
			{
				month = 12;
				year--;
			}
		}
		return $"{year:D2}{month:D2}";
	}

	public static string ExtractProductCode(string tsCode)
	{
		Match match = Regex.Match(tsCode, "^([A-Za-z]+)\\d{4}");
		if (!match.Success)
		{
			return "";
		}
		return match.Groups[1].Value.ToUpperInvariant();
	}

	public static string ExtractMonthCode(string tsCode)
	{
		// Not anchored, so this takes the first four consecutive digits anywhere in the string.
		Match match = Regex.Match(tsCode, "(\\d{4})");
		if (!match.Success)
		{
			return "";
		}
		return match.Groups[1].Value;
	}

	public static string ExtractSuffix(string tsCode)
	{
		Match match = Regex.Match(tsCode, "(\\.[A-Za-z]+)$");
		if (!match.Success)
		{
			return "";
		}
		return match.Groups[1].Value;
	}

	public static string BuildTqContractCode(string exchangeId, string productCode, string monthCode)
	{
		string exchange = exchangeId.Trim().ToUpperInvariant();
		string product = productCode.Trim();
		if (string.IsNullOrEmpty(exchange) || string.IsNullOrEmpty(product) || string.IsNullOrEmpty(monthCode))
		{
			return "";
		}
		// CZCE and CFFEX product parts are upper-cased and all other exchanges lower-cased, e.g.
		// ("shfe", "RB", "2501") gives "SHFE.rb2501".
		string productPart = ((exchange == "CZCE" || exchange == "CFFEX") ? product.ToUpperInvariant() : product.ToLowerInvariant());
		return exchange + "." + productPart + monthCode;
	}

	public static string ExtractTqProduct(string symbol)
	{
		Match match = Regex.Match(symbol, "^[A-Za-z]+\\.([A-Za-z]+)\\d+");
		if (!match.Success)
		{
			return "";
		}
		return match.Groups[1].Value;
	}

	public static string ExtractTqMonth(string symbol)
	{
		Match match = Regex.Match(symbol, "(\\d+)$");
		if (!match.Success)
		{
			return "";
		}
		return match.Groups[1].Value;
	}

	public static string NextTqContract(string symbol)
	{
		return StepTqContract(symbol, 1);
	}

	public static string PreviousTqContract(string symbol)
	{
		return StepTqContract(symbol, -1);
	}

	private static string StepTqContract(string symbol, int step)
	{
		Match match = Regex.Match(symbol, "^([A-Za-z]+\\.)([A-Za-z]+)(\\d+)$");
		if (!match.Success)
		{
			return "";
		}
		string exchangePrefix = match.Groups[1].Value;
		string product = match.Groups[2].Value;
		string digits = match.Groups[3].Value;
		// Three digits are read as a single year digit in the 2020s plus a month, e.g. "SR501" is
		// January 2025. Four digits are read as YYMM in the 2000s.
		bool shortYear = digits.Length == 3;
		bool oddMonthOnly = IsOddMonthOnly(product);
		int year;
		int month;
		if (shortYear)
		{
			year = 2020 + (digits[0] - '0');
			month = int.Parse(digits.Substring(1));
		}
		else
		{
			year = 2000 + int.Parse(digits.Substring(0, 2));
			month = int.Parse(digits.Substring(2));
		}
		// The two loops bring the month back into 1 to 12 and carry the overflow into the year,
		// e.g. "CZCE.SR511" plus two months gives "CZCE.SR601".
		month += step * (oddMonthOnly ? 2 : 1);
		while (month < 1)
		{
			month += 12;
			year--;
		}
		while (month > 12)
		{
			month -= 12;
			year++;
		}
		// A three-digit code cannot show a year outside 2020–2029, so stepping past that range
		// returns an empty string.
		if (shortYear && (year < 2020 || year > 2029))
		{
			return "";
		}
		if (!shortYear && (year < 2000 || year > 2099))
		{
			return "";
		}
		string monthPart = (shortYear ? $"{year % 10}{month:D2}" : $"{year % 100:D2}{month:D2}");
		return exchangePrefix + product + monthPart;
	}
}

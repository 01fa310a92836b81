/*
 * Parses signed statement amounts, counting minus signs and parentheses as negative, and infers
 * direction from balance change.
 */
using System.Globalization;
using HouseholdBudget.Domain;
namespace HouseholdBudget.Services;
static class StatementDirection
{
 internal static bool Negative(string text)=>text.Contains('-')||text.Contains('−')||text.TrimStart().StartsWith('(');
 internal static decimal Amount(string text)=>decimal.Parse(text.Replace("$","").Replace(",","").Replace("-","").Replace("−","").Replace("(","").Replace(")","").Trim(),CultureInfo.InvariantCulture);
 internal static decimal Balance(string text)=>Negative(text)?-Amount(text):Amount(text);
 /// <summary>
 /// Null unless the balance moved by exactly the amount; before 100, after 70 and amount 30 give
 /// true for debt, false otherwise.
 /// </summary>
 internal static bool? FromBalances(decimal before,decimal after,decimal amount,bool debt=false){var change=after-before;if(amount<=0||Math.Abs(change)!=amount)return null;return debt?change<0:change>0;}
}

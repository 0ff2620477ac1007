/*
 * Turns the raw output of external tools into checked results and throws ToolFailure when a check
 * fails. The Retryable flag on ToolFailure defaults to false. ParseApps finds the first JSON array
 * in the output and passes it to ValidateApps. Contains then searches that list for an IPA by
 * bundle identifier and, optionally, build.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Security.Cryptography;using System.Text.Json;namespace Vozvrat;
public sealed class ToolFailure : Exception { public ToolFailure(string message,bool retryable=false):base(message){Retryable=retryable;} public bool Retryable{get;} }
public static class Checks {
public static void RequireIdentity(IpaInfo info,string expected){ if(info.appStoreID!=expected) throw new ToolFailure("IPA не соответствует выбранному приложению. Установка остановлена."); }
/// <summary>
/// Accepts 1 to 20 ASCII digits only, so "" and "12a" are rejected.
/// </summary>
public static bool ValidID(string id)=>id.Length>0&&id.Length<=20&&id.All(c=>c>='0'&&c<='9');
/// <summary>
/// The deny-list is checked first, so "connection reset by peer: rate limit" returns false even
/// though it names a network error.
/// </summary>
public static bool Transient(string output){var t=output.ToLowerInvariant();if(new[]{"license","purchase","temporarily unavailable","certificate","keychain","rate limit","too many requests"}.Any(t.Contains))return false;return new[]{"connection reset by peer","unexpected eof","connection timed out","network is unreachable"}.Any(t.Contains);}
/// <summary>
/// Example: "Сбер-Банк Ё" becomes "сбербанке" after lowercasing, ё→е and stripping
/// non-alphanumerics.
/// </summary>
public static string Normalize(string s)=>new string(s.ToLowerInvariant().Replace('ё','е').Where(char.IsLetterOrDigit).ToArray());
public static bool Matches(CatalogApp app,string query){var q=Normalize(query);var fields=Normalize(app.name+String.Join(" ",app.appIDs));var aliases=app.id=="tbank"?"тинькофф тбанк tinkoff":app.id=="sber2"?"сбер sber":app.id=="alfa"?"альфа alfa":"" ;return fields.Contains(q)||Normalize(aliases).Contains(q);}
/// <summary>
/// Each element is cloned so it outlives the caller's disposed JsonDocument. One malformed entry
/// rejects the whole list.
/// </summary>
public static List<JsonElement> ValidateApps(JsonElement root){var parsed=root.EnumerateArray().Select(x=>x.Clone()).ToList();if(parsed.Any(a=>a.ValueKind!=JsonValueKind.Object||!a.TryGetProperty("CFBundleIdentifier",out var b)||b.ValueKind!=JsonValueKind.String||String.IsNullOrWhiteSpace(b.GetString())||!a.TryGetProperty("CFBundleVersion",out var v)||v.ValueKind!=JsonValueKind.String||String.IsNullOrWhiteSpace(v.GetString())))throw new ToolFailure("Некорректный список приложений iPhone. Повторите проверку подключения.");return parsed;}
/// <summary>
/// The comparison ignores case because Convert.ToHexString returns uppercase hex.
/// </summary>
public static void VerifyTool(string path,string expected){using var fs=File.OpenRead(path);if(!Convert.ToHexString(SHA256.HashData(fs)).Equals(expected,StringComparison.OrdinalIgnoreCase))throw new ToolFailure("Компонент программы изменён. Переустановите Возврат из проверенной сборки.");}
/*
Вывод утилиты может содержать диагностические строки вокруг JSON.
Берём только валидную структуру приложения и не считаем отказ парсинга
доказательством отсутствия приложения на устройстве.
*/
public static List<JsonElement> ParseApps(string raw){try{using var doc=JsonDocument.Parse(raw);if(doc.RootElement.ValueKind==JsonValueKind.Array)return ValidateApps(doc.RootElement);}catch(JsonException){}
// Only JsonException is swallowed, so a ToolFailure from ValidateApps on a found array ends the
// search.
foreach(var line in raw.Split('\n')){try{using var doc=JsonDocument.Parse(line);if(doc.RootElement.ValueKind==JsonValueKind.Array)return ValidateApps(doc.RootElement);}catch(JsonException){}}
throw new ToolFailure("Не удалось прочитать список приложений iPhone. Результат пока неизвестен.");}
/// <summary>
/// When exact is true, the CFBundleVersion must also equal info.build.
/// </summary>
public static bool Contains(List<JsonElement> apps,IpaInfo info,bool exact)=>apps.Any(a=>a.TryGetProperty("CFBundleIdentifier",out var b)&&b.GetString()==info.bundleID&&(!exact||(a.TryGetProperty("CFBundleVersion",out var v)&&v.GetString()==info.build)));
}

// Stand-in for Unity Localization: the string database and its string tables. The game's tables
// are its data; the Main Scene stand-in fills them.
using System.Collections.Generic;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization
{
    public class Locale : ScriptableObject
    {
    }
}

namespace UnityEngine.Localization.SmartFormat.PersistentVariables
{
    /// <summary>The plug-in imports this namespace; nothing in it is used.</summary>
    public interface IVariable
    {
    }
}

namespace UnityEngine.Localization.Tables
{
    public class SharedTableData : ScriptableObject
    {
        public List<string> Keys { get; } = new List<string>();

        public void AddKey(string key) => Keys.Add(key);
    }

    public class StringTable : ScriptableObject
    {
        public SharedTableData SharedData { get; set; }
        public Dictionary<string, string> Entries { get; } = new Dictionary<string, string>();

        public void AddEntry(string key, string localized) => Entries[key] = localized;
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
    }

    public class LocalizedStringDatabase
    {
        /// <summary>The loaded tables.</summary>
        public List<StringTable> Tables { get; } = new List<StringTable>();

        public AsyncOperationHandle<IList<StringTable>> GetAllTables(Locale locale = null) =>
            new AsyncOperationHandle<IList<StringTable>>(new List<StringTable>(Tables));
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>An operation that is already complete.</summary>
    public struct AsyncOperationHandle<TObject>
    {
        private readonly TObject m_Result;

        public AsyncOperationHandle(TObject result) => m_Result = result;

        public TObject WaitForCompletion() => m_Result;
    }
}

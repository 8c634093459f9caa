using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace GUI
{
    /// <summary>
    /// An input whose value is the text of the item picked from a list: the default item until
    /// another is chosen; a wire overrides it.
    /// </summary>
    public class GH_DropdownParam : GH_Param
    {
        public GH_DropdownParam(IEnumerable<string> items, string name, string nickname, string description,
            GH_Component component = null, object option6 = null, string defaultItem = null, object option8 = null,
            bool option9 = false, object option10 = null, Func<string, string> displayFormat = null,
            bool option12 = false, bool option13 = false, GH_ParamAccess access = GH_ParamAccess.item,
            bool option15 = false, bool option16 = false, bool option17 = false)
            : base("Text", name, nickname, description, access)
        {
            Items = items.ToList();
            DisplayFormat = displayFormat;
            Owner = component;
            string first = defaultItem ?? Items.FirstOrDefault();
            if (first != null) PersistentData.Append(new GH_ObjectWrapper(first), new GH_Path(0));
        }

        public override Guid ComponentGuid => new Guid("5E0B6A7C-2D31-4B8E-9F42-7A1C3D5E6F80");

        public IReadOnlyList<string> Items { get; }

        /// <summary>How an item is shown on the canvas; null shows the item itself.</summary>
        public Func<string, string> DisplayFormat { get; }

        public string SelectedItem => PersistentData.AllData(true).FirstOrDefault()?.ScriptVariable() as string;

        public string DisplayText(string item) => DisplayFormat?.Invoke(item) ?? item;

        /// <summary>Picks an item as a user would, and asks for a new solution.</summary>
        public void Select(string item)
        {
            if (!Items.Contains(item)) throw new ArgumentException($"'{item}' is not one of the items of {Name}.", nameof(item));
            SetPersistentData(item);
        }
    }

    /// <summary>A boolean input held as an on/off toggle (off unless told otherwise); a wire overrides it.</summary>
    public class GH_ToggleParam : GH_Param
    {
        public GH_ToggleParam(string name, string nickname, string description, GH_Component component, bool defaultValue = false)
            : base("Boolean", name, nickname, description, GH_ParamAccess.item)
        {
            Owner = component;
            Value = defaultValue;
        }

        public override Guid ComponentGuid => new Guid("8C4F2E19-6B7A-4D03-A1E5-3F9B0C2D4E71");

        /// <summary>The toggle's own state; setting it asks for no new solution.</summary>
        public bool Value
        {
            get => PersistentData.AllData(true).FirstOrDefault()?.ScriptVariable() is true;
            set
            {
                PersistentData.Clear();
                PersistentData.Append(new GH_ObjectWrapper(value), new GH_Path(0));
            }
        }
    }

    /// <summary>Registers the widget params with the host's component server.</summary>
    public static class WidgetParamProxies
    {
        private static bool _registered;

        /// <summary>Adds the dropdown and toggle params as object proxies; later calls do nothing.</summary>
        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            Instances.ComponentServer.AddProxy(new GH_ObjectProxy(new GH_DropdownParam(new[] { "" }, "Dropdown", "Dropdown", "A value picked from a list.")));
            Instances.ComponentServer.AddProxy(new GH_ObjectProxy(new GH_ToggleParam("Toggle", "Toggle", "An on/off switch.", null)));
        }
    }
}

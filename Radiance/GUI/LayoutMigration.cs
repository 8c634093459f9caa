using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace GUI
{
    /// <summary>
    /// Re-seats the inputs of a document saved with an older input order. The base Read restores
    /// saved inputs by position; this moves each position's wires, persistent data and access to
    /// today's input of the name that position had, and drops what belonged to removed inputs.
    /// Build it in the component's constructor, after the inputs are registered.
    /// </summary>
    public sealed class InputLayoutMigration
    {
        private readonly GH_Component _owner;
        private readonly List<IGH_Param> _registered;
        private readonly List<(GH_ParamAccess Access, List<IGH_Goo> Defaults)> _defaults;

        public InputLayoutMigration(GH_Component owner)
        {
            _owner = owner;
            _registered = owner.Params.Input.ToList();
            _defaults = _registered.Select(p => (p.Access, p.PersistentData.AllData(false).ToList())).ToList();
        }

        /// <summary>Moves the restored inputs from <paramref name="oldOrder"/> to today's order; returns the number of wires dropped.</summary>
        public int Migrate(string[] oldOrder)
        {
            var restored = _owner.Params.Input.Take(oldOrder.Length).Cast<GH_Param>()
                .Select(p => (Sources: p.PendingSources.ToList(), Data: p.PersistentData.AllData(false).ToList(), p.Access))
                .ToList();

            _owner.Params.Input.Clear();
            _owner.Params.Input.AddRange(_registered);
            for (int i = 0; i < _registered.Count; i++)
            {
                var p = (GH_Param)_registered[i];
                p.PendingSources.Clear();
                p.Access = _defaults[i].Access;
                Fill(p, _defaults[i].Defaults);
            }

            int dropped = 0;
            for (int i = 0; i < restored.Count; i++)
            {
                var target = _registered.FirstOrDefault(p => p.Name == oldOrder[i]) as GH_Param;
                if (target == null)
                {
                    dropped += restored[i].Sources.Count;
                    continue;
                }
                target.PendingSources.AddRange(restored[i].Sources);
                target.Access = restored[i].Access;
                Fill(target, restored[i].Data);
            }
            _owner.Params.OnParametersChanged();
            return dropped;
        }

        private static void Fill(GH_Param p, List<IGH_Goo> data)
        {
            p.PersistentData.Clear();
            foreach (var goo in data) p.PersistentData.Append(goo, new Grasshopper.Kernel.Data.GH_Path(0));
        }
    }

    /// <summary>
    /// Re-seats the outputs of a document saved with an older output order: each output of today
    /// takes the saved id of the output of its name, so downstream wires find it again; wires to
    /// removed outputs are dropped when the document wires up.
    /// </summary>
    public sealed class OutputLayoutMigration
    {
        private readonly GH_Component _owner;

        public OutputLayoutMigration(GH_Component owner) => _owner = owner;

        /// <summary>Returns the number of outputs of <paramref name="oldOrder"/> that no longer exist.</summary>
        public int Migrate(GH_IReader reader, string[] oldOrder)
        {
            foreach (GH_Param output in _owner.Params.Output)
            {
                int old = Array.IndexOf(oldOrder, output.Name);
                GH_IReader chunk = old >= 0 ? reader.FindChunk("param_output", old) : null;
                output.InstanceGuid = chunk != null && chunk.ItemExists("InstanceGuid") ? chunk.GetGuid("InstanceGuid") : Guid.NewGuid();
            }
            _owner.Params.OnParametersChanged();
            return oldOrder.Count(name => _owner.Params.Output.All(o => o.Name != name));
        }
    }
}

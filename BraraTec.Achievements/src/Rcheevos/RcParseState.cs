using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace BraraTec.Achievements.Rcheevos;

// ported from rc_parse.c — parser data structures and text helpers

/// <summary>State used while parsing a single operator.</summary>
internal sealed class RcParseState
{
    /// <summary>Whether we are parsing a VALUE or individual ALT.</summary>
    public bool IsValue { get; set; }

    /// <summary>Whether non-memref related parse errors must be captured when pausing.</summary>
    public bool IgnoreNonParseErrors => false;

    /// <summary>Measured condition target (0 when no measured).</summary>
    public uint MeasuredTarget { get; set; }

    /// <summary>Whether the measured target is a percentage.</summary>
    public bool MeasuredAsPercent { get; set; }

    /// <summary>Whether completion requires a hit count.</summary>
    public bool HasRequiredHits { get; set; }

    /// <summary>Head of parsed variable definitions.</summary>
    public List<RcValue> Variables { get; } = [];

    /// <summary>Operand recalled by last RC_OPERAND_RECALL.</summary>
    public RcOperand Remember { get; set; } = new RcOperand();

    /// <summary>List of allocated memrefs.</summary>
    public List<RcMemRefBase> MemRefs { get; } = [];

    /// <summary>Parent operand when parsing add-source-sum (B) or add-address-sum (I).</summary>
    public RcOperand AddSourceParent { get; set; } = new RcOperand();

    /// <summary>Parent operator when parsing add-source-sum (B) or add-address-sum (I).</summary>
    public RcOperator AddSourceOper { get; set; } = RcOperator.None;

    /// <summary>Parent operand for indirect memory reads.</summary>
    public RcOperand IndirectParent { get; set; } = new RcOperand();

    /// <summary>
    /// Returns an existing memref with the same address and size, so each read is allocated once.
    /// </summary>
    internal RcMemRef AllocMemRef(uint address, RcMemSize size)
    {
        foreach (var memRef in MemRefs)
        {
            if (memRef is RcMemRef { Address: var a } mr && a == address && mr.Value.Size == size)
                return mr;
        }

        var newMemRef = new RcMemRef(address, size);
        MemRefs.Add(newMemRef);
        return newMemRef;
    }

    internal RcModifiedMemRef AllocModifiedMemRef(RcMemSize size, RcOperand parent, RcOperator modifierType,
        RcOperand modifier)
    {
        foreach (var memRef in MemRefs)
        {
            // Reuse needs the same size, operator, parent and modifier under AreEqual; Func
            // operands never match, so they always allocate anew.
            if (memRef is RcModifiedMemRef mr &&
                mr.Value.Size == size && mr.ModifierType == modifierType &&
                RcOperand.AreEqual(mr.Parent, parent) && RcOperand.AreEqual(mr.Modifier, modifier))
                return mr;
        }

        // The address is only a label here: the constant offset, or the modifier memref's address.
        uint modifierAddress = modifier.Type == RcOperandType.Const ? modifier.Num : modifier.MemRef?.Address ?? 0;
        // Depth counts how many modified memrefs are nested below this one, starting at 0.
        var depth = parent.MemRef is RcModifiedMemRef parentMemRef ? parentMemRef.Depth + 1 : 0;
        var newMemRef = new RcModifiedMemRef
        {
            Parent = parent.Clone(),
            Modifier = modifier.Clone(),
            ModifierType = modifierType,
            Depth = depth,
            Address = modifierAddress
        };
        newMemRef.Value.MemRefType = RcMemRefType.ModifiedMemRef;
        newMemRef.Value.Size = size;
        newMemRef.Value.Type = RcMemRefHelpers.IsFloat(size) ? RcValueType.Float : RcValueType.Unsigned;

        MemRefs.Add(newMemRef);
        return newMemRef;
    }
}

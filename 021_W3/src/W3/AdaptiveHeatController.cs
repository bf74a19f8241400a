/*
 * Turns the history of each node's force direction into a heat value clamped to [0, 1].
 * ComputeHeat adds the result of ComputeHeatChange to the node's current charge. ComputeHeatChange
 * first feeds the node's force into that node's MovementHistory, then compares the newest cosine
 * with the one before it, and whether they share a sign selects one of four coefficients. The
 * histories dictionary is the only state kept across calls, and each call advances a node's
 * history by one step.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using OBNOTO;

namespace W3;

internal sealed class AdaptiveHeatController
{
    internal double consistentIncrease;

    internal double alternatingIncrease;

    internal double consistentDecrease;

    internal double alternatingDecrease;

    private readonly IDictionary<OrganicLayoutState.OrganicNodeInfo, MovementHistory> histories;

    /// <summary>
    /// Arguments map by position to alternatingIncrease 0.0099999, consistentIncrease 0.0399999,
    /// alternatingDecrease 0.01 and consistentDecrease 0.04, so the consistent rates are four times
    /// the alternating ones.
    /// </summary>
    internal AdaptiveHeatController()
        : this(0.0099999, 0.0399999, 0.01, 0.04)
    {
    }

    internal AdaptiveHeatController(double alternatingIncrease, double consistentIncrease, double alternatingDecrease, double consistentDecrease)
    {
        histories = new Myk<OrganicLayoutState.OrganicNodeInfo, MovementHistory>();
        this.alternatingDecrease = alternatingDecrease;
        this.consistentIncrease = consistentIncrease;
        this.alternatingIncrease = alternatingIncrease;
        this.consistentDecrease = consistentDecrease;
    }

    public double ComputeHeat(OrganicLayoutState.OrganicNodeInfo node, OrganicLayoutContext context)
    {
        // Nodes with speed exactly 1.0 get zero heat, and their history is not advanced.
        if (node.GetSpeed() == 1.0)
        {
            return 0.0;
        }
        double change = ComputeHeatChange(node);
        double heat = node.GetCharge() + change;
        // Clamps the sum: a charge of 0.98 plus a change of 0.032 gives 1.012, which is returned
        // as 1.0.
        return Math.Max(0.0, Math.Min(heat, 1.0));
    }

    internal double ComputeHeatChange(OrganicLayoutState.OrganicNodeInfo node)
    {
        MovementHistory history = GetHistory(node);
        history.Update(node.GetForce());
        double cosine = history.GetCurrentCosine();
        // A non-negative product means the two latest cosines agree in sign or one of them is
        // zero. For example, a former cosine of 0.5 and a current one of 0.8 give 0.0399999 × 0.8
        // ≈ 0.032 with the defaults.
        if (history.GetFormerCosine() * cosine >= 0.0)
        {
            if (cosine > 0.0)
            {
                return consistentIncrease * cosine;
            }
            // With a positive coefficient this branch returns zero or less, because the cosine
            // here is not positive.
            return consistentDecrease * cosine;
        }
        if (cosine > 0.0)
        {
            return alternatingIncrease * cosine;
        }
        return alternatingDecrease * cosine;
    }

    internal MovementHistory GetHistory(OrganicLayoutState.OrganicNodeInfo node)
    {
        // A null lookup result counts as no history yet, and the new history is stored so the
        // node's later calls continue it.
        MovementHistory history = histories[node];
        if (history == null)
        {
            history = new MovementHistory();
            histories[node] = history;
        }
        return history;
    }

    internal sealed class MovementHistory
    {
        private readonly rgKi currentMovement;

        private double previousCosine;

        private readonly rgKi previousMovement;

        private double currentCosine;

        public MovementHistory()
        {
            currentMovement = new rgKi();
            previousMovement = new rgKi();
        }

        [SpecialName]
        public double GetPreviousCosine()
        {
            return previousCosine;
        }

        [SpecialName]
        private void SetPreviousCosine(double value)
        {
            previousCosine = value;
        }

        [SpecialName]
        public rgKi GetPreviousMovement()
        {
            return previousMovement;
        }

        [SpecialName]
        public rgKi GetCurrentMovement()
        {
            return currentMovement;
        }

        [SpecialName]
        public void Update(rgKi movement)
        {
            // Previous is filled from current before current is overwritten; reversing the two
            // blocks would make both vectors equal the new movement. Components are copied, so the
            // caller's vector is not kept.
            GetPreviousMovement().YgKK(currentMovement.OgKH());
            GetPreviousMovement().XgK9(currentMovement.EgKa());
            GetPreviousMovement().HgKq(currentMovement.BgKt());
            currentMovement.YgKK(movement.OgKH());
            currentMovement.XgK9(movement.EgKa());
            currentMovement.HgKq(movement.BgKt());
            UpdateCosine();
        }

        private void UpdateCosine()
        {
            // Shifts the old cosine down before the new one is computed, which is where
            // GetFormerCosine gets its value.
            SetPreviousCosine(GetCurrentCosine());
            double currentLength = currentMovement.ogKD();
            double previousLength = GetPreviousMovement().ogKD();
            // Any zero-length vector yields cosine 0 instead of a division by zero.
            if (currentLength == 0.0 || previousLength == 0.0)
            {
                SetCurrentCosine(0.0);
                return;
            }
            // Cosine of the angle between the last two movements: (1,0,0) and (1,1,0) give 1 / (1
            // × √2) ≈ 0.707.
            double dot = currentMovement.OgKH() * GetPreviousMovement().OgKH() + currentMovement.EgKa() * GetPreviousMovement().EgKa() + currentMovement.BgKt() * GetPreviousMovement().BgKt();
            SetCurrentCosine(dot / (currentLength * previousLength));
        }

        [SpecialName]
        public double GetCurrentCosine()
        {
            return currentCosine;
        }

        [SpecialName]
        private void SetCurrentCosine(double value)
        {
            currentCosine = value;
        }

        [SpecialName]
        public double GetFormerCosine()
        {
            return GetPreviousCosine();
        }
    }
}

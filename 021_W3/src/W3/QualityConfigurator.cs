/*
 * Builds five weighted force parameters and maps a single quality level onto them. The constructor
 * wraps each force provider in a ggbl with a mapping model, a value range and a starting value,
 * and WNiG registers all five with the layout. Accessors forward to the ggbl objects. The first
 * and second counts are stored in the Type property of the attraction and repulsion providers, and
 * SetQuality sets them and the effort value from a fixed table.
 */
using System.Runtime.CompilerServices;
using OBNOTO;

namespace W3;

internal class QualityConfigurator : ForceCoreModuleBase
{
    internal ggbl firstCountParameter;

    internal ggbl secondCountParameter;

    internal ggbl spacingParameter;

    internal ggbl thresholdParameter;

    internal ggbl effortParameter;

    public QualityConfigurator()
    {
        // Both count parameters use the range 0–50, mapping hgbv and a starting value of 1.0.
        firstCountParameter = new ggbl(CreateFirstCountProvider(), ggbl.ggbJ, 0.0, 50.0);
        firstCountParameter.dgbr(ggbl.hgbv);
        firstCountParameter.ugbS(1.0);
        secondCountParameter = new ggbl(CreateSecondCountProvider(), ggbl.ggbJ, 0.0, 50.0);
        secondCountParameter.dgbr(ggbl.hgbv);
        secondCountParameter.ugbS(1.0);
        // Spacing uses the range 0–200, mapping VgbH and a starting value of 0.3.
        spacingParameter = new ggbl((INodeForce)CreateSpacingProvider(), ggbl.ggbJ, 0.0, 200.0);
        spacingParameter.dgbr(ggbl.VgbH);
        spacingParameter.ugbS(0.3);
        // Effort starts at 0 on a 0–10000 range; SetQuality raises it only for quality 0.7 and
        // above.
        effortParameter = new ggbl(CreateEffortProvider(), ggbl.ggbJ, 0.0, 10000.0);
        effortParameter.dgbr(ggbl.hgbv);
        effortParameter.ugbS(0.0);
        // Threshold wraps a RandomForceCalculator on the range 0–1, starting at 0.01.
        thresholdParameter = new ggbl(new RandomForceCalculator(), ggbl.ggbJ, 0.0, 1.0);
        thresholdParameter.dgbr(ggbl.Fgbq);
        thresholdParameter.ugbS(0.01);
    }

    internal tgbz.kyuX CreateSpacingProvider()
    {
        return new tgbz.kyuX();
    }

    /// <summary>
    /// Called from the constructor, so an override runs before a derived class's constructor body
    /// and cannot rely on fields set there. It must return an AttractionForce for GetFirstCount and
    /// SetFirstCount to work.
    /// </summary>
    internal virtual INodeForce CreateFirstCountProvider()
    {
        return new AttractionForce();
    }

    /// <summary>
    /// Has the same constructor timing as CreateFirstCountProvider; the count accessors require a
    /// RepulsionForce.
    /// </summary>
    internal virtual INodeForce CreateSecondCountProvider()
    {
        return new RepulsionForce();
    }

    internal INodeForce CreateEffortProvider()
    {
        return new CenterAttractionForce();
    }

    public override void WNiG(ForceDirectedLayoutCore layout)
    {
        base.WNiG(layout);
        // Forces are registered in this order: first count, second count, threshold, spacing,
        // effort.
        layout.AddForce(firstCountParameter);
        layout.AddForce(secondCountParameter);
        layout.AddForce(thresholdParameter);
        layout.AddForce(spacingParameter);
        layout.AddForce(effortParameter);
    }

    [SpecialName]
    public double GetSecondCountValue()
    {
        return secondCountParameter.Fgbi();
    }

    [SpecialName]
    public void SetSecondCountValue(double value)
    {
        secondCountParameter.ugbS(value);
    }

    [SpecialName]
    public WeightedCalculator.IModel GetSecondCountMapping()
    {
        return secondCountParameter.CgbO();
    }

    [SpecialName]
    public void SetSecondCountMapping(WeightedCalculator.IModel mapping)
    {
        secondCountParameter.dgbr(mapping);
    }

    [SpecialName]
    public double GetFirstCountValue()
    {
        return firstCountParameter.Fgbi();
    }

    [SpecialName]
    public void SetFirstCountValue(double value)
    {
        firstCountParameter.ugbS(value);
    }

    [SpecialName]
    public WeightedCalculator.IModel GetFirstCountMapping()
    {
        return firstCountParameter.CgbO();
    }

    [SpecialName]
    public void SetFirstCountMapping(WeightedCalculator.IModel mapping)
    {
        firstCountParameter.dgbr(mapping);
    }

    [SpecialName]
    public double GetThresholdValue()
    {
        return thresholdParameter.Fgbi();
    }

    [SpecialName]
    public void SetThresholdValue(double value)
    {
        thresholdParameter.ugbS(value);
    }

    [SpecialName]
    public WeightedCalculator.IModel GetThresholdMapping()
    {
        return thresholdParameter.CgbO();
    }

    [SpecialName]
    public void SetThresholdMapping(WeightedCalculator.IModel mapping)
    {
        thresholdParameter.dgbr(mapping);
    }

    public double GetSpacingValue()
    {
        return spacingParameter.Fgbi();
    }

    [SpecialName]
    public double GetEffortValue()
    {
        return effortParameter.Fgbi();
    }

    [SpecialName]
    public void SetEffortValue(double value)
    {
        effortParameter.ugbS(value);
    }

    [SpecialName]
    public void SetSpacingValue(double value)
    {
        spacingParameter.ugbS(value);
    }

    [SpecialName]
    public WeightedCalculator.IModel GetSpacingMapping()
    {
        return spacingParameter.CgbO();
    }

    public void SetSpacingMapping(WeightedCalculator.IModel mapping)
    {
        spacingParameter.dgbr(mapping);
    }

    /// <summary>
    /// The cast assumes the provider is still the RepulsionForce built in the constructor; an override of
    /// CreateSecondCountProvider that returns another type makes this throw.
    /// </summary>
    [SpecialName]
    public virtual int GetSecondCount()
    {
        return ((RepulsionForce)(object)secondCountParameter.cgbj()).Type;
    }

    /// <summary>
    /// Uses the same cast as GetSecondCount and fails the same way.
    /// </summary>
    [SpecialName]
    public virtual void SetSecondCount(int count)
    {
        ((RepulsionForce)(object)secondCountParameter.cgbj()).Type = count;
    }

    /// <summary>
    /// Same cast rule as GetSecondCount, for the AttractionForce from CreateFirstCountProvider.
    /// </summary>
    [SpecialName]
    public virtual int GetFirstCount()
    {
        return ((AttractionForce)(object)firstCountParameter.cgbj()).Type;
    }

    [SpecialName]
    public virtual void SetFirstCount(int count)
    {
        ((AttractionForce)(object)firstCountParameter.cgbj()).Type = count;
    }

    [SpecialName]
    public void SetQuality(double quality)
    {
        // Bounds are tested in ascending order, so each branch covers the range from the previous
        // bound up to its own bound. For example, 0.75 gives effort 0.1 with counts 3 and 3. Any
        // negative value lands in the quality < 0.2 branch.
        if (quality == 0.0)
        {
            SetEffortValue(0.0);
            SetFirstCount(1);
            SetSecondCount(1);
            return;
        }
        if (quality < 0.2)
        {
            SetEffortValue(0.0);
            SetFirstCount(2);
            SetSecondCount(1);
            return;
        }
        if (quality < 0.4)
        {
            SetEffortValue(0.0);
            SetFirstCount(1);
            SetSecondCount(2);
            return;
        }
        if (quality < 0.5)
        {
            SetEffortValue(0.0);
            SetFirstCount(2);
            SetSecondCount(2);
            return;
        }
        if (quality < 0.6)
        {
            SetEffortValue(0.0);
            SetFirstCount(3);
            SetSecondCount(2);
            return;
        }
        if (quality < 0.7)
        {
            SetEffortValue(0.0);
            SetFirstCount(3);
            SetSecondCount(3);
            return;
        }
        if (quality < 0.8)
        {
            SetEffortValue(0.1);
            SetFirstCount(3);
            SetSecondCount(3);
            return;
        }
        if (quality < 0.9)
        {
            SetEffortValue(0.3);
            SetFirstCount(3);
            SetSecondCount(3);
            return;
        }
        if (quality < 1.0)
        {
            SetEffortValue(0.6);
            SetFirstCount(3);
            SetSecondCount(3);
            return;
        }
        // Reached for quality 1.0 or more, and also for NaN, because every comparison above is
        // false for NaN.
        SetEffortValue(2.0);
        SetFirstCount(3);
        SetSecondCount(3);
    }
}

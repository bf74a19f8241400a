// More of tgjs (a shell of an earlier session): the default force module of ForceDirectedLayoutCore,
// written from its subclass xgHH and the core's AddModule(new tgjs()). A piece of the block (its
// forces do not build yet), so it waits with it out of the build.
namespace W3
{
  using OBNOTO;

  internal partial class tgjs : SgUa
  {
    /// <summary>The registered edge attraction, wrapped; set by WNiG (RegisterForces).</summary>
    internal ggbl SgwD;

    /// <summary>The registered node repulsion, wrapped; set by WNiG (RegisterForces).</summary>
    internal ggbl Tgwj;

    /// <summary>
    /// Registers the edge attraction and the node repulsion of QNjm and bNjA. The linear model over
    /// [0, 1] with factor 1 hands each force on unchanged.
    /// </summary>
    partial void RegisterForces(ForceDirectedLayoutCore layouter)
    {
      SgwD = new ggbl(QNjm(), ggbl.ggbJ, 0, 1);
      Tgwj = new ggbl(bNjA(), ggbl.ggbJ, 0, 1);
      layouter.AddForce(SgwD);
      layouter.AddForce(Tgwj);
    }

    /// <summary>The edge attraction: adjacent nodes attract each other.</summary>
    internal virtual ygUt QNjm()
    {
      return new fgHf();
    }

    /// <summary>The node repulsion: all nodes repel each other.</summary>
    internal virtual ygUt bNjA()
    {
      return new MgHk();
    }

    /// <summary>The exponent of the node repulsion.</summary>
    public virtual int BNjE()
    {
      return ((MgHk)Tgwj.cgbj()).Type;
    }

    public virtual void lNj3(int exponent)
    {
      ((MgHk)Tgwj.cgbj()).Type = exponent;
    }

    /// <summary>The exponent of the edge attraction.</summary>
    public virtual int xNjY()
    {
      return ((fgHf)SgwD.cgbj()).Type;
    }

    public virtual void cNj1(int exponent)
    {
      ((fgHf)SgwD.cgbj()).Type = exponent;
    }
  }
}

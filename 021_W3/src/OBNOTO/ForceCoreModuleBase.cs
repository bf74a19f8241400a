/*
 * Base for modules added to a ForceDirectedLayoutCore. WNiG first rejects a second module of the
 * same runtime type, then calls the empty AgSz hook. EgDW lets a subclass demand that some other
 * module type is already present in layouter.Modules.
 */
using System;
using W3;
using System.Collections.Generic;

namespace OBNOTO
{
	internal abstract class ForceCoreModuleBase : IForceCoreModule
	{
		public virtual void WNiG(ForceDirectedLayoutCore layouter)
		{
			wgDd(layouter);
			AgSz(layouter);
		}

		protected void AgSz(ForceDirectedLayoutCore layouter)
		{
		}

		protected void wgDd(ForceDirectedLayoutCore layouter)
		{
			IList<IForceCoreModule> features = layouter.Modules;
			for (int i = 0; i < features.Count; i++)
			{
				// The match is on the exact runtime type, so a subclass or base class of this
				// module does not count as a duplicate.
				if (features[i].GetType() == GetType())
				{
					throw new InvalidOperationException("This feature has already been added: " + GetType().FullName);
				}
			}
		}

		protected void EgDW(ForceDirectedLayoutCore layouter, Type requiredFeature)
		{
			IList<IForceCoreModule> features = layouter.Modules;
			for (int i = 0; i < features.Count; i++)
			{
				// As in wgDd, only an exact type match satisfies the requirement. A subclass of
				// requiredFeature is not accepted.
				if (features[i].GetType() == requiredFeature)
				{
					return;
				}
			}
			throw new InvalidOperationException("The feature " + requiredFeature.FullName + " must be added to the layouter before adding " + GetType().FullName);
		}
	}
}

/*
 * Holds the settings for laying out one partition: radius mode, fixed and minimum radius, start
 * angle, minimum node distance and style. By default the radius is automatic, the fixed radius is
 * 200, the minimum node distance is 30, the minimum radius is 5 and the initial angle is 0.
 */
using System;

namespace zaldaNia.Layout.Circular
{
	/// <summary>
	/// Specifies the layout style that a node partition is laid out with.
	/// </summary>
	public sealed class PartitionDescriptor : object
	{
		public bool AutomaticRadius
		{
			get
			{
				return automaticRadius;
			}
			set
			{
				automaticRadius = value;
			}
		}


		public double FixedRadius
		{
			get
			{
				return fixedRadius;
			}
			set
			{
				// The three length setters reject negative values with an ArgumentException and
				// keep the old value, while zero is accepted. InitialAngle takes any value.
				if (value < 0.0)
				{
					throw new ArgumentException("Negative fixed radius: " + value.ToString());
				}
				fixedRadius = value;
			}
		}


		public double InitialAngle
		{
			get
			{
				return initialAngle;
			}
			set
			{
				initialAngle = value;
			}
		}


		public double MinimumNodeDistance
		{
			get
			{
				return minimumNodeDistance;
			}
			set
			{
				if (value < 0.0)
				{
					throw new ArgumentException("Negative minimum node distance: " + value.ToString());
				}
				minimumNodeDistance = value;
			}
		}


		public double MinimumRadius
		{
			get
			{
				return minimumRadius;
			}
			set
			{
				if (value < 0.0)
				{
					throw new ArgumentException("Negative minimum radius: " + value.ToString());
				}
				minimumRadius = value;
			}
		}


		public PartitionStyle Style
		{
			get
			{
				return style;
			}
			set
			{
				style = value;
			}
		}


		private bool automaticRadius = true;


		private double fixedRadius = 200.0;


		private double initialAngle;


		private double minimumNodeDistance = 30.0;


		private double minimumRadius = 5.0;


		private PartitionStyle style;
	}
}

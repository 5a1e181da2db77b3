using System;
using System.Globalization;
using System.Linq;

namespace RALMEDEX.DAS.Concepts
{
    /// <summary>
    /// The polynomial a channel's values pass through: Coefficients[i] multiplies x^i.
    /// </summary>
    [Serializable]
    public class LinearizationFormula
    {
        public double[] Coefficients { get; set; } = new double[] { 0.0, 1.0 };

        /// <summary>
        /// The coefficients, invariant culture, separated by ';'.
        /// </summary>
        public string ToSerializeString()
        {
            return string.Join(";", Coefficients.Select(c => c.ToString("R", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Reads what ToSerializeString wrote.
        /// </summary>
        public void FromSerializeString(string serialized)
        {
            Coefficients = serialized.Split(';').Select(c => double.Parse(c, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}

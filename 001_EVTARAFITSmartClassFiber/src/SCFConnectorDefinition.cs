using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Collections;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Describes the fiber layout of a connector. Fibers is row-major: with 12 columns, row 1
    /// column 3 is Fibers[1 * 12 + 3] = Fibers[15], so it holds RowCount * ColumnCount entries.
    /// </summary>
    public class SCFConnectorDefinition
    {
        public SCFConnectorDefinition()
        {
            // AuxInfo has a private setter, so this is its only assignment and it is never null on
            // constructed instances.
            this.AuxInfo = new Dictionary<string, string>();
        }
        /// <summary>
        /// Gets or sets the keyword used to identify and search for a connector within the Face-ID database.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the fiber type for which the connector is defined.
        /// </summary>
        /// <value>Type of the fiber.</value>
        public string FiberType { get; set; }

		/// <summary>
		/// Holds the number of columns of fibers.
		/// </summary>
		public int ColumnCount { get; set; }

		/// <summary>
		/// Holds the number of rows of fibers.
		/// </summary>
		public int RowCount { get; set; }

		/// <summary>
		/// Holds the column separation of fibers, in microns.
		/// </summary>
		public double ColumnSpacingUM { get; set; }

		/// <summary>
		/// Holds the row separation of the fibers, in microns.
		/// </summary>
		public double RowSpacingUM { get; set; }

        /// <summary>
        /// Holds the bit collection of fibers in the connector. Although a two dimensional collection, it is accessible as one dimensional as in:
        /// this.Fibers[(i * ColumnCount) + j]
        /// </summary>
        public ReadOnlyCollection<bool> Fibers { get; set; }

		/// <summary>
		/// Handle used to retrieve and/or cache user-defined settings.
		/// Specific implementations may differ, but are all supposed to uniquely identify a connector definition.
		/// </summary>
		public string FileHandle { get; set; }

		/// <summary>
		/// Holds auxiliary info about the connector definition (whether internal or user-defined).
		/// </summary>
		public IDictionary<string, string> AuxInfo { get; private set; }
    }
}

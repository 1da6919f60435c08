using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Pipes;
using System.Collections.Concurrent;

namespace Processor
{
    // IAttributeInitializer defines a common interface for calculating and updating attribute values
    // in a property set.
    interface IAttributeInitializer
    {
        /// <summary>
        /// Called once per sample point with its coordinates and timestamp; attrValues and
        /// tagValues receive the computed attribute and tag values.
        /// </summary>
        void init(double x, double y, double z, string timestamp, 
                    IDictionary<string, float> attrValues, IDictionary<string, ulong> tagValues);
        void addCell(ulong cell, ulong timestamp);
        bool empty();  // empty() true if this class doesn't add anything to the property set
        /// <summary>
        /// Callers compare these sets across initializers so a cell is written once all of them
        /// have contributed.
        /// </summary>
        HashSet<ulong> getCells();  // Return the set of cells to be updated.  Used to coordinate updates with
        // multiple attribute initializing classes
        void removeCell(ulong cell); // Remove cell after the property has been written to the cloud
        /// <summary>
        /// Only meaningful when empty() is false.
        /// </summary>
        ulong cell_timestamp(ulong cell);  // Timestamp for cell property (if (!empty())
    }

    enum InitCellAttributeResult
    {
        /// <summary>
        /// OK must stay first so a default-initialized result means success.
        /// </summary>
        OK,
        ERROR_Unhandled,
        ERROR_Invalid_terrain,
        ERROR_Invalid_resource_model,
        ERROR_REST_failed,
        ERROR_Content_Server_failed,
        ERROR_Content_Server_timeout,
        ERROR_Content_Server_disconnected
    };
}

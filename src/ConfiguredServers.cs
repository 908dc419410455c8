/*
 * Serializable list of ConfiguredServer entries; the copying constructor adds each given server in
 * order, and a null argument yields an empty list.
 */
using System.CodeDom;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FaceRecognitionService
{
	[CollectionDataContract(Name = "ConfiguredServers")]
	public class ConfiguredServers : List<ConfiguredServer>
	{
		public ConfiguredServers()
		{
		}

		public ConfiguredServers(List<ConfiguredServer> configuredServers)
		{
			if (configuredServers != null)
				foreach (var server in configuredServers)
					Add(server);
		}
	}
}

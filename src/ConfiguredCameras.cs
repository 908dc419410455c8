/*
 * Serializable list of ConfiguredCamera under the collection contract name ConfiguredCameras; the
 * copying constructor treats a null list as empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FaceRecognitionService
{
	[CollectionDataContract(Name = "ConfiguredCameras")]
	public class ConfiguredCameras : List<ConfiguredCamera>
	{
		public ConfiguredCameras()
		{ 
			
		}

		public ConfiguredCameras(List<ConfiguredCamera> configuredCameras)
		{
			if (configuredCameras != null)
			{
				foreach(var camera in configuredCameras)
				{
					Add(camera);
				}
			}
		}
	}
}

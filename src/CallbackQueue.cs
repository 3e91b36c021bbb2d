/*
 * Groups a Guid, response data, an update-type string and an integer step into one copied-by-value
 * record.
 */
using System;
using Com.Zenvalor.Phoebe.NetLink;

namespace Com.Zenvalor.Phoebe.Update {

	public struct CallbackQueue {
		public Guid clGuid;
		public ResponseData clResponseData;
		public string sUpdateType;
		public int step;
	}
}

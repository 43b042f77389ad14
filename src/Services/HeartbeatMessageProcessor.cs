/*
 * A singleton WCF service stores every incoming heartbeat in one queue. UseSynchronizationContext
 * is false, so calls run on pool threads and Heartbeat locks the queue. Code reading BeatQueue
 * must lock the same queue object before it dequeues.
 */
using System;
using System.Collections.Generic;
using WCFCommunications.Interface.Services;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Module.Services;
using WCFCommunications.Module.Biz_Entities;
using System.ServiceModel;

namespace WCFCommunications.Module.Services
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false)]
	internal class HeartbeatMessageProcessor : IHeartbeatService
	{
		readonly Queue<HeartbeatMessage> _beatQueue;

		internal Queue<HeartbeatMessage> BeatQueue { get { return _beatQueue; } }

		public HeartbeatMessageProcessor()
		{
			_beatQueue = new Queue<HeartbeatMessage>();
		}

		public void Heartbeat(HeartbeatMessage heartBeatMessage)
		{
			lock (_beatQueue)
			{
				// Messages are enqueued as they arrive, null included.
				_beatQueue.Enqueue(heartBeatMessage);
			}
		}
	}
}

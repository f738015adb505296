/*
 * Reply holding a list of BaseTovExch entries, created empty so entries can be added directly.
 */
using System.Collections.Generic;

namespace ObteVia.RestAPI
{
	public class RestBasetovReply
	{
		public List<BaseTovExch> basetovs = new List<BaseTovExch>();
	}
}

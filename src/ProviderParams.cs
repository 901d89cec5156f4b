/*
 * Carries the clicked provider's name, number and id into CreateCooperateWindow.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
	class ProviderParams
	{
		public string providerName;
		public string providerNo;
		public int providerId;
	}
}

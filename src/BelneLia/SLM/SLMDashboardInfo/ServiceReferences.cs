// The service references that SLMBucketInfo.cs imports. No type of theirs is used, so each is
// declared empty.
namespace BelneLia.SLM.SLMDashboardInfo.SentinelWCFServiceReference
{
}

namespace BelneLia.SLM.SLMDashboardInfo.SlmLicenseDecoderSvcReference
{
}

namespace BelneLia.SLM.SLMDashboardInfo.DashboardDataServiceInfo
{
}

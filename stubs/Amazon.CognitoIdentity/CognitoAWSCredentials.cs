// Stand-in for AWSSDK.CognitoIdentity's CognitoAWSCredentials: a sign-in service, so a plain stand-in
// that hands the S3 client fixed local credentials (the server stand-in ignores signatures).
using Amazon.Runtime;

namespace Amazon.CognitoIdentity
{
    public class CognitoAWSCredentials : AWSCredentials
    {
        public CognitoAWSCredentials(string identityPoolId, RegionEndpoint region)
        {
        }

        public override ImmutableCredentials GetCredentials() => new ImmutableCredentials("local", "local", null);
    }
}

// Stand-in for the broker program's StorePlatform enum: the store platforms whose plug-ins the
// broker loads. Only the member that the Shopify plug-in uses is here.
public enum StorePlatform
{
    Shopify
}

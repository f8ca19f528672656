namespace Shopify.Client.Types
{
    // GET /admin/oauth/access_scopes.json: the connection test only needs the call to succeed,
    // so no member of the answer is read.
    class AccessScopes
    {
    }
}

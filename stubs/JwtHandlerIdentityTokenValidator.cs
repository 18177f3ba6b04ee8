// Stand-in for JwtHandlerIdentityTokenValidator of the package IdentityModel.OidcClient.IdentityTokenValidator,
// which no registry here serves. It hands the identity token's checks (signature against the provider's keys,
// issuer, audience, lifetime) on to JsonWebTokenHandler of Microsoft.IdentityModel.JsonWebTokens.
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient.Results;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace IdentityModel.OidcClient
{
    public class JwtHandlerIdentityTokenValidator : IIdentityTokenValidator
    {
        public async Task<IdentityTokenValidationResult> ValidateAsync(string identityToken, OidcClientOptions options, CancellationToken cancellationToken = default)
        {
            var provider = options.ProviderInformation;
            // Unlike the package's validator, this stub never sets ClockSkew from
            // options.ClockSkew and never checks the algorithm against
            // options.Policy.ValidSignatureAlgorithms.
            var parameters = new TokenValidationParameters
            {
                ValidIssuer = provider.IssuerName,
                ValidAudience = options.ClientId,
                IssuerSigningKeys = provider.KeySet.Keys.Select(k => new JsonWebKey { Kty = k.Kty, Kid = k.Kid, Alg = k.Alg, Use = k.Use, N = k.N, E = k.E, Crv = k.Crv, X = k.X, Y = k.Y }),
                NameClaimType = "name",
                RoleClaimType = "role"
            };

            var result = await new JsonWebTokenHandler().ValidateTokenAsync(identityToken, parameters);
            if (!result.IsValid)
                return new IdentityTokenValidationResult { Error = result.Exception?.Message ?? "invalid identity token" };

            return new IdentityTokenValidationResult
            {
                User = new ClaimsPrincipal(result.ClaimsIdentity),
                SignatureAlgorithm = ((JsonWebToken)result.SecurityToken).Alg
            };
        }
    }
}

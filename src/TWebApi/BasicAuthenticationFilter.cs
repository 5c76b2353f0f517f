using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Threading;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace TWebApi
{
    /// <summary>
    /// Only one instance is allowed per class or action, so a method-level attribute cannot be
    /// stacked on top of the class-level one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class BasicAuthenticationFilter : AuthorizationFilterAttribute
    {
        private bool active = true;

        public BasicAuthenticationFilter()
        {
        }

        /// <summary>
        /// Passing false turns OnAuthorization into a no-op, so every request goes through with no
        /// header check and no principal set.
        /// </summary>
        public BasicAuthenticationFilter(bool active)
        {
            this.active = active;
        }

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            if (active)
            {
                GenericIdentity genericIdentity = ParseAuthorizationHeader(actionContext);
                if (genericIdentity == null)
                {
                    Challenge(actionContext);
                    return;
                }
                string name = genericIdentity.Name;
                // The decrypted name must be at least 15 characters long: 10 numeric characters,
                // then a 5-digit check value, then a time value. A shorter or non-numeric name
                // throws here instead of producing a challenge.
                decimal num = Decimal.Parse(name.Substring(0, 10));
                int num2 = Int32.Parse(name.Substring(10, 5));
                decimal num3 = num * new decimal(1479412673,
                                                 1478433331,
                                                         10,
                                                      false,
                                                         20);
                int num4 = ValtaRia.TConvert.ToDateMin(DateTime.Now) - ValtaRia.TConvert.ToInt(name.Substring(15));
                // The first five fractional digits of num3 must equal num2. For example, if num3
                // is 12.3456789, then 0.3456789 × 100000 = 34567.89, which truncates to 34567. The
                // embedded time must also be within 2 of the current ToDateMin value.
                if (Math.Truncate((num3 - Math.Truncate(num3)) * new decimal(100000)) != num2 || num4 > 2 || num4 < -2)
                {
                    Challenge(actionContext);
                    return;
                }
                // The principal is set only after both checks pass.
                Thread.CurrentPrincipal = new GenericPrincipal(genericIdentity, null);
                base.OnAuthorization(actionContext);
            }
        }

        protected virtual GenericIdentity ParseAuthorizationHeader(HttpActionContext actionContext)
        {
            string text = null;
            System.Net.Http.Headers.HttpRequestHeaders headers = actionContext.Request.Headers;
            AuthenticationHeaderValue authorization = headers.Authorization;
            if (authorization != null && authorization.Scheme == ResourceStrings.LookupString(134666))
            {
                // When this extra header is present, the parameter is used as sent. Otherwise it
                // is URL-unescaped and a single trailing colon is removed.
                if (headers.Contains(ResourceStrings.LookupString(134660)))
                {
                    text = authorization.Parameter;
                }
                else
                {
                    text = Uri.UnescapeDataString(authorization.Parameter);
                    if (text[text.Length - 1] == ':')
                    {
                        text = text.Substring(0, text.Length - 1);
                    }
                }
            }
            // A missing header, a different scheme or an empty parameter yields null, which the
            // caller turns into a 401.
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            return new GenericIdentity(ValtaRia.TSecurity.DecryptXOR(text, 97));
        }

        private void Challenge(HttpActionContext actionContext)
        {
            actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized);
            // The reply carries the server's local time, formatted with the current culture.
            actionContext.Response.Headers.Add(ResourceStrings.LookupString(134779), DateTime.Now.ToString());
        }
    }
}

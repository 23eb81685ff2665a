/*
 * Renders error pages by wrapping the Umbraco render model in ErrorPageModel, which also carries
 * the page's "content" property, then passing it to the default Index action for the view.
 */
using System.Web.Mvc;
using Umbraco.Core.Models;
using Umbraco.Web.Models;
using Umbraco.Web.Mvc;

namespace marathon.error
{
    public class ErrorPageController : RenderMvcController
    {
         public override ActionResult Index(RenderModel model)
        {
            ErrorPageModel erroredModel = new ErrorPageModel(model);
            erroredModel.gridProperty = model.Content.GetProperty("content");
            
            return base.Index(erroredModel);
        }
    }

    public class ErrorPageModel:RenderModel
    {
        public IPublishedProperty gridProperty;

        public ErrorPageModel(RenderModel source):base(source.Content, source.CurrentCulture) { }
    }
}

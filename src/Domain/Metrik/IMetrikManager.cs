using System.Collections.Generic;

namespace Renrilix.Partners.Domain.Metrik
{
    public interface IMetrikManager
    {
        IList<PageItem> Pages();
        IList<BannerItem> AllBanners();
        void AddPokazBannerov(IEnumerable<MetrikaItem> metrikaItems);
        void AddClcik(ClickInfo click);
        void AddBotCounter(IEnumerable<MetrikaItem> botItems);
    }
}

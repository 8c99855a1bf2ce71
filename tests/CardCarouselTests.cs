using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class CardCarouselTests
{
    const string Path = "Canvas/GameModesScreen/Carousel";

    static RectTransform Card(string name) => (RectTransform)Player.Find(Path + "/" + name).transform;

    [Fact]
    public void GameModeCardsSwipeTapLoopMirrorAndSelect()
    {
        Kit.Boot();
        Kit.SignUp();
        Kit.Run("click Canvas/MainMenuScreen/PlayButton", "wait 0.2");
        var carousel = Player.Find(Path).GetComponent<CardCarousel>();
        var selected = new List<int>();
        carousel.onSelected.AddListener(selected.Add);

        // Two cards: a copy of the other card fills the empty side, looking the same, mirrored.
        RectTransform tutorial = Card("TutorialCard"), copy = Card("TutorialCard_carouselClone_Dup");
        Assert.Equal(0, carousel.SelectedIndex);
        Assert.Equal(tutorial.localScale.x, copy.localScale.x, 3);
        Assert.Equal(-tutorial.anchoredPosition.x, copy.anchoredPosition.x, 1);
        Assert.Equal(1.05f, Card("OnlineCard").localScale.x, 3);

        int Step(string line)
        {
            Kit.Run(line, "wait 0.5");
            return carousel.SelectedIndex;
        }

        Assert.Equal(1, Step("tap 1000 960"));
        Assert.Equal(0, Step("tap 1000 960"));
        Assert.Equal(1, Step("tap 100 960"));
        Assert.Equal(0, Step("drag 700 960 400 960"));
        Assert.Equal(1, Step("drag 400 960 700 960"));
        Assert.Equal(1.05f, Card("TutorialCard").localScale.x, 3);
        Assert.Empty(selected);
        // A short drag is still a tap; in the centre it selects the current card.
        Assert.Equal(1, Step("drag 540 960 570 960"));
        Assert.Equal(new[] { 1 }, selected);

        // Grabbing the cards while they settle stops that, and the new swipe counts.
        Kit.Run("drag 540 960 580 960", "wait 0.05");
        Assert.Equal(0, Step("drag 700 960 400 960"));
        // A drag past the first card by more than half a slot lands on the last one, with the
        // other card on both sides.
        Assert.Equal(1, Step("drag 200 960 800 960"));
        Assert.Equal(1.05f, Card("TutorialCard").localScale.x, 3);
        Assert.True(Card("OnlineCard_carouselClone_Dup").gameObject.activeSelf);
        Assert.Equal(-Card("OnlineCard").anchoredPosition.x, Card("OnlineCard_carouselClone_Dup").anchoredPosition.x, 1);
        Kit.Run("tap 540 960");
        Assert.Equal(new[] { 1, 1 }, selected);
    }
}

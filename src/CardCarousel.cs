/*
 * Lays out a row of UI cards around a centre slot and lets the user drag, swipe or tap between
 * them, with DOTween easing each move. All placement comes from one float, focusPosition, the card
 * index sitting at the centre. Pointer handlers and tweens write it, and ApplyLayout turns it into
 * each card's x position, scale, downward pull, visibility and draw order. Outside Start,
 * selectedIndex changes only when a slide completes or SetSelectedIndex sets it, and onSelected
 * fires when the centred card is tapped. Start must run first to measure the slot and cache base
 * scales, and it needs at least two cards.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(EventTrigger))]
public class CardCarousel : MonoBehaviour
{
	/// <summary>
	/// Positions are computed in items[0]'s parent space, and items[0]'s width and starting
	/// anchored position set the slot size and the centre point.
	/// </summary>
	[SerializeField] private RectTransform[] items;
	[SerializeField] private int selectedIndex = 0;
	[SerializeField] private float spacing = 40f;
	/// <summary>
	/// Measured in dragSpace local units; a release under it, both as pointer travel and as focus
	/// travel times slotStep, counts as a tap.
	/// </summary>
	[SerializeField] private float swipeThreshold = 60f;
	[SerializeField] private float snapDuration = 0.25f;
	[SerializeField] private Ease snapEase = Ease.OutCubic;
	[Tooltip("Horizontal half-width of the center tap zone, in local units of this RectTransform.")]
	[SerializeField] private float centerTapHalfWidth = 260f;
	/// <summary>
	/// When looped, indices wrap so the last card sits left of the first; otherwise drags are
	/// clamped and moves past either end are refused.
	/// </summary>
	[SerializeField] private bool looped = true;

	[Header("Focus Animation")]
	[SerializeField] private float activeScale = 1.05f;
	[SerializeField] private float inactiveScale = 0.88f;
	/// <summary>
	/// How far the centred card is lowered below focusY; it fades to zero one slot away.
	/// </summary>
	[SerializeField] private float activePullDown = 35f;

	public UnityEvent<int> onSelected = new UnityEvent<int>();

	public int SelectedIndex => selectedIndex;

	/// <summary>
	/// Each card's localScale as first seen, cached before any layout so the multipliers in
	/// SetItemTransform never compound.
	/// </summary>
	private readonly Dictionary<RectTransform, Vector3> baseScales = new Dictionary<RectTransform, Vector3>();
	private EventTrigger eventTrigger;
	private RectTransform rectTransform;
	/// <summary>
	/// Pointer x is converted into this space so drag distance matches card offsets.
	/// </summary>
	private RectTransform dragSpace;
	/// <summary>
	/// A non-interactive copy, shown only in a looped two-card row to fill the empty side of the
	/// centred card.
	/// </summary>
	private RectTransform duplicateClone;
	/// <summary>
	/// Distance between card centres: items[0] width plus spacing, so width 300 and spacing 40 give
	/// 340.
	/// </summary>
	private float slotStep;
	private float focusX;
	private float focusY;
	/// <summary>
	/// Fractional index at the centre slot; 2.5 puts it halfway between cards 2 and 3. During a
	/// looped slide it may briefly leave 0..Length-1.
	/// </summary>
	private float focusPosition;
	/// <summary>
	/// Snapshot taken at pointer down, so a drag that starts during a tween continues from where
	/// the tween was stopped.
	/// </summary>
	private float dragStartPosition;
	private float pointerDownLocalX;
	private bool isDragging;
	/// <summary>
	/// True while a snap or slide tween drives focusPosition; OnPointerUp ignores releases then,
	/// and SetSelectedIndex uses it to stop a running slide.
	/// </summary>
	private bool isAnimating;
	private Tween snapTween;

	private void Awake()
	{
		rectTransform = (RectTransform)transform;
		eventTrigger = GetComponent<EventTrigger>();

		// Entries are added to the required EventTrigger at runtime, next to any set in the
		// Inspector.
		RegisterTrigger(EventTriggerType.PointerDown, OnPointerDown);
		RegisterTrigger(EventTriggerType.Drag, OnDrag);
		RegisterTrigger(EventTriggerType.PointerUp, OnPointerUp);
	}

	private void Start()
	{
		// With fewer than two cards nothing is measured or laid out, and the pointer handlers
		// check the same count and return.
		if (items == null || items.Length < 2)
		{
			Debug.LogWarning("CardCarousel on " + name + " needs at least 2 items.", this);
			return;
		}

		selectedIndex = Mathf.Clamp(selectedIndex, 0, items.Length - 1);
		dragSpace = items[0].parent as RectTransform;
		slotStep = items[0].rect.width + spacing;
		focusX = items[0].anchoredPosition.x;
		focusY = items[0].anchoredPosition.y;
		// ApplyLayout keeps this copy inactive unless the row is looped with exactly two cards;
		// SyncDuplicateClone rebuilds it from whichever card it must show.
		duplicateClone = CreateClone(items[0], "_carouselClone_Dup");
		// Base scales are cached before the first ApplyLayout, because layout overwrites
		// localScale.
		foreach (RectTransform item in items)
			CacheBaseScale(item);
		focusPosition = selectedIndex;
		ApplyLayout();
	}

	private void OnDestroy()
	{
		// Stops a running tween so its setter no longer calls ApplyLayout after the component is
		// destroyed.
		snapTween?.Kill();
	}

	private void RegisterTrigger(EventTriggerType type, System.Action<BaseEventData> handler)
	{
		EventTrigger.Entry entry = new EventTrigger.Entry { eventID = type };
		// The lambda adapts the System.Action to the UnityAction the entry's callback takes.
		entry.callback.AddListener(data => handler(data));
		eventTrigger.triggers.Add(entry);
	}

	private RectTransform CreateClone(RectTransform source, string suffix)
	{
		RectTransform clone = Instantiate(source, source.parent);
		clone.name = source.name + suffix;
		// The copy is display only: its graphics stop taking raycasts and its buttons are
		// disabled.
		DisableInteractions(clone);
		return clone;
	}

	private static void DisableInteractions(RectTransform target)
	{
		foreach (Graphic graphic in target.GetComponentsInChildren<Graphic>(true))
			graphic.raycastTarget = false;

		foreach (Button button in target.GetComponentsInChildren<Button>(true))
			button.interactable = false;
	}

	private void OnPointerDown(BaseEventData eventData)
	{
		if (!TryGetPointer(eventData, out PointerEventData pointer) || items == null || items.Length < 2)
			return;

		// Killing a tween skips its OnComplete, so isAnimating is cleared by hand here; otherwise
		// OnPointerUp would ignore this release.
		snapTween?.Kill();
		isAnimating = false;
		isDragging = false;
		dragStartPosition = focusPosition;
		pointerDownLocalX = GetLocalDragX(pointer);
	}

	private void OnDrag(BaseEventData eventData)
	{
		if (!TryGetPointer(eventData, out PointerEventData pointer) || items == null || items.Length < 2)
			return;

		isDragging = true;
		float dragDelta = GetLocalDragX(pointer) - pointerDownLocalX;
		// Moving the pointer right lowers focusPosition so cards follow the finger: slotStep 340
		// and a drag of +170 from focus 2 give 1.5.
		focusPosition = dragStartPosition - dragDelta / slotStep;
		if (!looped)
			focusPosition = Mathf.Clamp(focusPosition, 0f, items.Length - 1);

		ApplyLayout();
	}

	private void OnPointerUp(BaseEventData eventData)
	{
		if (!TryGetPointer(eventData, out PointerEventData pointer) || isAnimating || items == null || items.Length < 2)
			return;

		float dragDelta = GetLocalDragX(pointer) - pointerDownLocalX;
		float positionDelta = focusPosition - dragStartPosition;
		// Both pointer travel and focus travel must stay under swipeThreshold for the release to
		// count as a tap.
		if (Mathf.Abs(dragDelta) < swipeThreshold && Mathf.Abs(positionDelta * slotStep) < swipeThreshold)
		{
			if (TryGetTapZone(pointer, out int tapDirection))
			{
				// A centre tap selects; a side tap moves one card toward that side, or settles
				// back when the end of an unlooped row blocks it.
				if (tapDirection == 0)
					SelectCurrent();
				else if (CanMoveBy(tapDirection))
					AnimateToDirection(tapDirection);
				else
					SnapTo(selectedIndex);
			}
			else
			{
				SnapTo(selectedIndex);
			}

			isDragging = false;
			return;
		}

		isDragging = false;
		// Dragging left raises focusPosition and gives 1, the next card.
		int direction = positionDelta > 0f ? 1 : -1;

		// A drag past half a slot picks the nearest whole index, which can be several cards away:
		// focus 3.7 from selected 2 gives target 4.
		if (Mathf.Abs(focusPosition - selectedIndex) > 0.5f)
		{
			int target = Mathf.RoundToInt(focusPosition);
			if (!looped)
				target = Mathf.Clamp(target, 0, items.Length - 1);

			if (target != selectedIndex && CanMoveBy(target > selectedIndex ? 1 : -1))
			{
				AnimateTo(target);
				return;
			}
		}

		// Any other swipe moves one card in the drag direction, or snaps back when the row end
		// blocks it.
		if (!CanMoveBy(direction))
		{
			SnapTo(selectedIndex);
			return;
		}

		AnimateToDirection(direction);
	}

	private float GetLocalDragX(PointerEventData pointer)
	{
		// Before Start sets dragSpace, screen pixels are used instead.
		if (dragSpace == null)
			return pointer.position.x;

		RectTransformUtility.ScreenPointToLocalPointInRectangle(
			dragSpace,
			pointer.position,
			pointer.pressEventCamera,
			out Vector2 localPoint
		);
		return localPoint.x;
	}

	private bool TryGetTapZone(PointerEventData pointer, out int direction)
	{
		direction = 0;
		if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
			rectTransform,
			pointer.position,
			pointer.pressEventCamera,
			out Vector2 localPoint))
		{
			return false;
		}

		// The centre zone is measured from this RectTransform's pivot.
		if (Mathf.Abs(localPoint.x) <= centerTapHalfWidth)
			return true;

		direction = localPoint.x < 0f ? -1 : 1;
		return true;
	}

	private void SelectCurrent()
	{
		// Selection fires at once only when the card is at rest; otherwise it waits for the snap,
		// and a grab that kills the snap drops the event.
		if (Mathf.Approximately(focusPosition, selectedIndex))
			onSelected.Invoke(selectedIndex);
		else
			SnapTo(selectedIndex, () => onSelected.Invoke(selectedIndex));
	}

	private void AnimateToDirection(int direction)
	{
		// Unlooped, a blocked move returns -1 and nothing happens; looped, a neighbour always
		// exists.
		int newIndex = GetAdjacentIndex(direction, items.Length);
		if (newIndex < 0)
			return;

		// Slides toward the wrapped neighbour, not across the other cards; the index wraps at the end.
		AnimateTo(selectedIndex + direction);
	}

	private void AnimateTo(int newIndex)
	{
		isAnimating = true;
		snapTween?.Kill();

		// Each tween step writes focusPosition and re-runs ApplyLayout; a looped target may lie
		// outside 0..Length-1 until CompleteSlide wraps it.
		snapTween = DOTween.To(() => focusPosition, value =>
		{
			focusPosition = value;
			ApplyLayout();
		}, newIndex, snapDuration)
		.SetEase(snapEase)
		.OnComplete(() => CompleteSlide(newIndex));
	}

	private void CompleteSlide(int newIndex)
	{
		// The index only changes once the slide finishes; a looped slide past either end lands on
		// the wrapped index. Grabbing the cards first stops the slide and keeps the old index.
		selectedIndex = NormalizeIndex(newIndex);
		focusPosition = selectedIndex;
		isAnimating = false;
		ApplyLayout();
	}

	/// <summary>
	/// Tweens focusPosition back without touching selectedIndex; onComplete runs only if the tween
	/// finishes.
	/// </summary>
	private void SnapTo(float targetPosition, System.Action onComplete = null)
	{
		isAnimating = true;
		snapTween?.Kill();

		snapTween = DOTween.To(() => focusPosition, value =>
		{
			focusPosition = value;
			ApplyLayout();
		}, targetPosition, snapDuration)
		.SetEase(snapEase)
		.OnComplete(() =>
		{
			isAnimating = false;
			onComplete?.Invoke();
		});
	}

	private float GetItemOffset(int itemIndex)
	{
		float offset = itemIndex - focusPosition;
		// A looped card sits on whichever side of the focus is nearer, so the last card is the
		// first one's left neighbour.
		if (looped)
			offset -= items.Length * Mathf.Round(offset / items.Length);
		// With 5 cards and focus 0, card 4 has offset 4, 4/5 rounds to 1, and it becomes -1 slot,
		// just left of centre.
		return offset * slotStep;
	}

	private bool IsItemVisible(float offset)
	{
		// Cards within one and a half slots stay active, so during a drag the centre card and one
		// neighbour per side show.
		return Mathf.Abs(offset) <= slotStep * 1.5f;
	}

	private void ApplyLayout()
	{
		int count = items.Length;
		// Two looped cards can fill only one side of the centre, so a clone of the other card
		// covers the opposite side.
		bool hasDuplicate = looped && count == 2;

		for (int i = 0; i < count; i++)
		{
			float offset = GetItemOffset(i);
			if (IsItemVisible(offset))
			{
				SetItemTransform(items[i], offset);
				items[i].gameObject.SetActive(true);
			}
			else
			{
				items[i].gameObject.SetActive(false);
			}
		}

		// The clone shows only at rest on a whole index and is placed at the mirror of the other
		// card's offset; during a drag or tween it is hidden.
		if (hasDuplicate && Mathf.Approximately(focusPosition, Mathf.Round(focusPosition)))
		{
			int focusIndex = NormalizeIndex(Mathf.RoundToInt(focusPosition));
			int otherIndex = 1 - focusIndex;
			float duplicateOffset = -GetItemOffset(otherIndex);
			if (IsItemVisible(duplicateOffset))
			{
				SyncDuplicateClone(items[otherIndex]);
				SetItemTransform(duplicateClone, duplicateOffset);
				duplicateClone.gameObject.SetActive(true);
			}
			else if (duplicateClone != null)
			{
				duplicateClone.gameObject.SetActive(false);
			}
		}
		else if (duplicateClone != null)
		{
			duplicateClone.gameObject.SetActive(false);
		}

		// The active card nearest the centre by GetFocusT is moved last among its siblings so it
		// draws over its neighbours; the clone is not considered.
		int topmostIndex = 0;
		float smallestAbsoluteT = float.MaxValue;
		for (int i = 0; i < count; i++)
		{
			if (!items[i].gameObject.activeSelf)
				continue;

			float absoluteT = GetFocusT(GetItemOffset(i));
			if (absoluteT < smallestAbsoluteT)
			{
				smallestAbsoluteT = absoluteT;
				topmostIndex = i;
			}
		}

		items[topmostIndex].SetAsLastSibling();
	}

	private void SyncDuplicateClone(RectTransform source)
	{
		// The clone's name records which card it copies; a mismatch means the other card is
		// needed, so the old copy is destroyed and a new one made at the same sibling position.
		string expectedName = source.name + "_carouselClone_Dup";
		if (duplicateClone == null || duplicateClone.name != expectedName)
		{
			Transform combinedParent = source.parent;
			int siblingIndex = duplicateClone != null ? duplicateClone.GetSiblingIndex() : source.GetSiblingIndex();
			if (duplicateClone != null)
			{
				baseScales.Remove(duplicateClone);
				Destroy(duplicateClone.gameObject);
			}

			duplicateClone = CreateClone(source, "_carouselClone_Dup");
			duplicateClone.SetParent(combinedParent, false);
			duplicateClone.SetSiblingIndex(siblingIndex);
		}
		// The clone takes the source's cached base scale, not its current already-multiplied one.
		CacheBaseScale(duplicateClone, source);
	}

	private void CacheBaseScale(RectTransform item, RectTransform source = null)
	{
		if (baseScales.ContainsKey(item))
			return;

		// Only the first call per item stores a value; a given source must already be cached, or
		// the dictionary lookup throws.
		baseScales[item] = source != null ? baseScales[source] : item.localScale;
	}

	private void SetItemTransform(RectTransform item, float xOffset)
	{
		CacheBaseScale(item);
		float focusT = GetFocusT(xOffset);
		// With defaults, a card half a slot away has focusT 0.5, scale multiplier 0.965 and a
		// pull-down of 17.5.
		float scaleMultiplier = Mathf.Lerp(activeScale, inactiveScale, focusT);
		item.localScale = baseScales[item] * scaleMultiplier;

		Vector2 position = item.anchoredPosition;
		position.x = focusX + xOffset;
		position.y = focusY - Mathf.Lerp(activePullDown, 0f, focusT);
		item.anchoredPosition = position;
	}

	private float GetFocusT(float xOffset)
	{
		// Before Start measures slotStep it is 0, and every card counts as fully centred.
		if (slotStep <= 0f)
			return 0f;

		float raw = Mathf.Clamp01(Mathf.Abs(xOffset) / slotStep);
		// Smoothstep of the distance in slots: 0 at centre, 1 at one slot or more, easing at both
		// ends; raw 0.25 gives about 0.156.
		return raw * raw * (3f - 2f * raw);
	}

	private static int WrapIndex(int index, int count)
	{
		if (count <= 0)
			return 0;

		// Adding count keeps negative remainders positive: -1 with 5 cards gives 4.
		return (index % count + count) % count;
	}

	private int GetAdjacentIndex(int direction, int count)
	{
		int candidate = selectedIndex + direction;
		if (looped)
			return WrapIndex(candidate, count);

		// Unlooped, -1 marks a move past either end, which CanMoveBy turns into false.
		if (candidate < 0 || candidate >= count)
			return -1;

		return candidate;
	}

	private bool CanMoveBy(int direction)
	{
		return items != null && items.Length > 0 && GetAdjacentIndex(direction, items.Length) >= 0;
	}

	private int NormalizeIndex(int index)
	{
		if (items == null || items.Length == 0)
			return 0;

		// Unlooped indices clamp, so 7 with 5 cards becomes 4; looped ones wrap, so 7 becomes 2.
		if (!looped)
			return Mathf.Clamp(index, 0, items.Length - 1);

		return WrapIndex(index, items.Length);
	}

	private static bool TryGetPointer(BaseEventData eventData, out PointerEventData pointer)
	{
		pointer = eventData as PointerEventData;
		return pointer != null;
	}

	/// <summary>
	/// Jumps straight to the index unless animate is set, the object is active and enabled, and the
	/// target is exactly one step away; only then does it slide one card.
	/// </summary>
	public void SetSelectedIndex(int index, bool animate = false)
	{
		if (items == null || items.Length == 0)
			return;

		int normalized = NormalizeIndex(index);
		// During a slide the index is still the old one, so the slide is stopped even then.
		if (normalized == selectedIndex && !isAnimating)
			return;

		if (!animate || !isActiveAndEnabled)
		{
			snapTween?.Kill();
			isAnimating = false;
			selectedIndex = normalized;
			focusPosition = normalized;
			ApplyLayout();
			return;
		}

		int direction = normalized > selectedIndex ? 1 : -1;
		// In a looped row, going from the last card to the first is a jump, since the indices
		// differ by Length - 1.
		if (!CanMoveBy(direction) || Mathf.Abs(normalized - selectedIndex) != 1)
		{
			snapTween?.Kill();
			isAnimating = false;
			selectedIndex = normalized;
			focusPosition = normalized;
			ApplyLayout();
			return;
		}

		AnimateToDirection(direction);
	}
}

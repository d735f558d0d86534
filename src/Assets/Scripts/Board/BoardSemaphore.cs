/*
 * Shows one Semaphore on the board and keeps its sprite, colour, glow, collider and position in
 * step with the semaphore's data and a VisualState. Awake must run first, since it caches the
 * renderer, collider, the original collider centre and the shared colour set. Each state method
 * (Hide, PossibleToBuy, Select and the rest) sets State, switches the collider and then calls
 * Refresh, which redraws everything from State and the semaphore. The pointer handlers add and
 * remove a hover highlight on top of the Normal state.
 */
using Game.Hud;
using Game.Railroad;
using Pool;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Game.Board
{
    [RequireComponent(typeof(SpriteRenderer))]
    [RequireComponent(typeof(BoxCollider))]
    public class BoardSemaphore : PooledObject, Highlightable, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        public Semaphore Semaphore;
        public Sprite AutoSemaphoreSprite;
        public Sprite ShuntingSemaphoreSprite;
        public Sprite NotActingSemaphoreSprite;
        public Sprite ManualSemaphoreSprite;

        private Vector3 point;
        /// <summary>
        /// The getter shifts the stored point 24 units along x by direction: West adds 24 and any
        /// other direction subtracts it, so a stored x of 100 gives 124 for West and 76 otherwise.
        /// The setter stores the point unshifted.
        /// </summary>
        private Vector3 ScaledPoint
        {
            get => Semaphore.Direction == RailroadDirection.West
                ? new Vector3(point.x + 24f, point.y, point.z)
                : new Vector3(point.x - 24f, point.y, point.z);
            set => point = value;
        }

        private SpriteRenderer spriteRenderer;
        private Colors colors;
        private BoxCollider Colider;
        public SpriteRenderer Glow;
        /// <summary>
        /// Holds the prefab's collider centre so that UpdateDirection mirrors from a fixed value;
        /// repeated West updates therefore keep the centre negated instead of flipping it back and
        /// forth.
        /// </summary>
        private float colliderCenterX;

        /// <summary>
        /// Unscaled grid point; the world position is kept apart in ScaledPoint.
        /// </summary>
        public Vector2 Point { get; private set; }

        public VisualState State { get; private set; }


        public void Awake()
        {
            // GetComponentInChildren checks this object before its children, so these pick the
            // components that RequireComponent puts on the object itself rather than the child
            // Glow renderer.
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            Colider = GetComponentInChildren<BoxCollider>();
            colors = GameController.Current.Colors;
            colliderCenterX = Colider.center.x;
        }


        /// <summary>
        /// Mirrors the sprite, glow and collider for West, and restores them for any other
        /// direction. It ends with Refresh because ScaledPoint's x shift also depends on direction.
        /// </summary>
        public void UpdateDirection()
        {
            if (Semaphore.Direction == RailroadDirection.West)
            {
                spriteRenderer.flipX = true;
                Colider.center = new Vector3(-colliderCenterX, Colider.center.y, Colider.center.z);
                Glow.flipX = true;
                Glow.transform.localPosition = new Vector3(-9f, Glow.transform.localPosition.y, Glow.transform.localPosition.z);
            }
            else
            {
                Colider.center = new Vector3(colliderCenterX, Colider.center.y, Colider.center.z);
                spriteRenderer.flipX = false;
                Glow.flipX = false;
                Glow.transform.localPosition = new Vector3(9f, Glow.transform.localPosition.y, Glow.transform.localPosition.z);
            }
            Refresh();
        }

        /// <summary>
        /// Only stores the points; the transform moves on the next Refresh.
        /// </summary>
        public void InitSempahre(Vector2 point)
        {
            ScaledPoint = GameBoard.ScalePoint(point, 0.12f);
            Point = point;
        }

        public void Refresh()
        {

            // Without a semaphore nothing is changed, and the previous look stays.
            if (Semaphore == null)
            {
                return;
            }

            // Glow shows only when the semaphore is both Active and IsActing.
            Glow.gameObject.SetActive(Semaphore.Active && Semaphore.IsActing);
            Glow.color = DetermineGlowColor();

            // The sprite is enabled in every state, Hidden included; Hidden differs only by its
            // colour and the disabled collider.
            spriteRenderer.enabled = true;
            spriteRenderer.color = DetermineColor();
            transform.position = ScaledPoint;
            // IsActing takes priority over Type: a semaphore that is not acting gets the
            // not-acting sprite whatever its type. Types other than Shunting and Auto fall to the
            // manual sprite.
            if (!Semaphore.IsActing)
            {
                spriteRenderer.sprite = NotActingSemaphoreSprite;
            }
            else
            {
                switch (Semaphore.Type)
                {
                    case Semaphore.SemaphoreType.Shunting:
                        spriteRenderer.sprite = ShuntingSemaphoreSprite;
                        break;
                    case Semaphore.SemaphoreType.Auto:
                        spriteRenderer.sprite = AutoSemaphoreSprite;
                        break;
                    default:
                        spriteRenderer.sprite = ManualSemaphoreSprite;
                        break;
                }
            }
            
        }

        /// <summary>
        /// True only for the route-destination highlight, not for HighlightedForBuy.
        /// </summary>
        public bool IsHighlighted()
        {
            return State == VisualState.HighlightedForRouteDestination;
        }


        public Vector3 GetPosition()
        {
            return ScaledPoint;
        }

        /// <summary>
        /// Turning the collider off stops raycast hits on it, so the hover handlers no longer fire;
        /// every other state method turns it back on.
        /// </summary>
        public void Hide()
        {
            State = VisualState.Hidden;
            Colider.enabled = false;
            Refresh();
        }

        public void PossibleToBuy()
        {
            State = VisualState.PossibleToBuy;
            Colider.enabled = true;
            Refresh();
        }

        public void PossibleToRoute()
        {
            State = VisualState.PossibleRouteDestination;
            Colider.enabled = true;
            Refresh();
        }

        public void HighlightForRoute()
        {
            State = VisualState.HighlightedForRouteDestination;
            Colider.enabled = true;
            Refresh();
        }

        public void HighlightForBuild()
        {
            State = VisualState.HighlightedForBuy;
            Colider.enabled = true;
            Refresh();
        }

        public void Deselect()
        {
            State = VisualState.Normal;
            Colider.enabled = true;
            Refresh();
        }

        public void Select()
        {
            State = VisualState.Selected;
            Colider.enabled = true;
            Refresh();
        }

        public void Clear()
        {
            // The Semaphore component is destroyed before this board object goes back to the pool.
            Destroy(Semaphore);
            ReturnToPool();
        }

        public void SetName(string nodeName)
        {
            name = nodeName;
        }

        public Bounds GetBounds()
        {
            return spriteRenderer.bounds;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hover highlights only active, free semaphores in the Normal state, so a selected or
            // allocated one keeps its look.
            if (Semaphore.Active && State == VisualState.Normal && Semaphore.AllocationState == Node.State.Free)
            {
                HighlightForRoute();
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Exit only undoes a hover highlight, returning to Normal and leaving every other
            // state alone.
            if (State == VisualState.HighlightedForRouteDestination)
            {
                Deselect();
            }
        }

        /// <summary>
        /// State picks the colour. determineActive decides whether an inactive semaphore is then
        /// overridden with NonActiveColor. The buy states and Hidden keep their colour, while the
        /// others are overridden: a Selected inactive semaphore shows NonActiveColor, but a
        /// PossibleToBuy inactive one keeps PossibleBuildColor.
        /// </summary>
        private Color DetermineColor()
        {
            if (Semaphore == null)
            {
                return colors.DefaultColor;
            }

            var color = colors.DefaultColor;
            var determineActive = true;
            switch (State)
            {
                case VisualState.HighlightedForRouteDestination:
                    color = colors.HighlightedColor;
                    break;
                case VisualState.HighlightedForBuy:
                    color = colors.HighlightedColor;
                    determineActive = false;
                    break;
                case VisualState.PossibleRouteDestination:
                    color = colors.PossibleColor;
                    break;
                case VisualState.PossibleToBuy:
                    color = colors.PossibleBuildColor;
                    determineActive = false;
                    break;
                case VisualState.Normal:
                    // In Normal only Allocated has its own colour; every other allocation state
                    // uses the default.
                    switch (Semaphore.AllocationState)
                    {
                        case Node.State.Allocated:
                            color = colors.AllocatedColor;
                            break;
                        default:
                            color = colors.DefaultColor;
                            break;
                    }
                    break;
                case VisualState.Hidden:
                    color = colors.NonActiveColor;
                    determineActive = false;
                    break;
                case VisualState.Selected:
                    color = colors.SemaphoreSelectedColor;
                    break;
            }

            if (determineActive && !Semaphore.Active)
            {
                return colors.NonActiveColor;
            }
            return color;
        }

        private Color DetermineGlowColor()
        {
            // Allocated gives the allocated colour and any other state the occupied colour; the
            // glow is only visible when the semaphore is active and acting.
            switch (Semaphore.AllocationState)
            {
                case Node.State.Allocated:
                    return colors.AllocatedColor;
                default:
                    return colors.OccupiedColor;
            }
        }
    }
}

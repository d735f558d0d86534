/*
 * Moves and zooms an orthographic main camera so tracks render at a whole number of screen pixels.
 * Zoom is in steps of track pixel height from 1 to 4, and each scroll tick moves one step. After
 * every move or zoom the position is snapped to a grid chosen by that height, which keeps track
 * edges on pixel boundaries. SavedBoardCamera stores position and orthographic size, and loading
 * clears the cached step so the next scroll recomputes it from the loaded zoom.
 */
using System;
using InputControl;
using UnityEngine;

public class BoardCamera : MonoBehaviour
{
    public float moveSpeedMinZoom;
    public float moveSpeedMaxZoom;

    /// <summary>
    /// Cached zoom step from 1 to 4. It is null after zoom is set by another path, and AdjustZoom
    /// then recomputes it from the current size.
    /// </summary>
    private int? trackPixelHeight;
    private Camera mainCamera;

    private void Awake()
    {
        this.mainCamera = Camera.main;
    }

    private float Zoom
    {
        get { return this.mainCamera.orthographicSize; }
        set { this.mainCamera.orthographicSize = value; }
    }

    private Vector3 CameraPosition
    {
        get { return this.mainCamera.transform.position; }
        set { this.mainCamera.transform.position = value; }
    }

    private void Update()
    {
        float wheelInput = Input.GetAxis("Mouse ScrollWheel");

        if (wheelInput != 0.0f && !InputController.IsMouseOverUI())
            this.AdjustZoom(wheelInput);

        float xInput = Input.GetAxis("Horizontal");
        float zInput = Input.GetAxis("Vertical");
        if (xInput != 0.0f || zInput != 0.0f)
            this.AdjustPosition(xInput, zInput);
    }

    public void ZoomToDisplayWhole(int height)
    {
        // Sizes the view so the given height fits across the screen width, rounded to the nearest
        // whole track pixel height. Clearing the cached step keeps the next scroll starting from
        // this zoom.
        this.mainCamera.orthographicSize = PixelPerfectZoom(height / mainCamera.aspect);
        this.trackPixelHeight = null;
    }

    public void ZoomToBound(Bounds bounds)
    {
        // Puts the camera high above the board, offset 10 units back from the bounds' center in x
        // and z, then snaps it to the pixel grid.
        this.mainCamera.transform.position = PixelPerfectPosition(
            new Vector3(bounds.center.x - 10, 100.0f, bounds.center.z - 10)
        );
    }

    private void AdjustPosition(float xDelta, float zDelta)
    {
        Vector3 direction = new Vector3(xDelta, 0, zDelta).normalized;
        float amount = Mathf.Max(Mathf.Abs(xDelta), Mathf.Abs(zDelta));
        // Maps step 1..4 to 0..1 so speed moves from moveSpeedMinZoom to moveSpeedMaxZoom.
        // Diagonal input is normalized and scaled by the larger axis, so it is not faster than a
        // single axis.
        float speed = Mathf.Lerp(this.moveSpeedMinZoom, this.moveSpeedMaxZoom, (TrackPixelHeight(this.Zoom) - 1) / 3f) * amount * Time.deltaTime;
        this.CameraPosition = this.PixelPerfectPosition(this.CameraPosition + direction * speed);
    }

    private void AdjustZoom(float delta)
    {
        if (!this.trackPixelHeight.HasValue)
            this.trackPixelHeight = (int) TrackPixelHeight(this.Zoom);

        // Only the sign of the wheel delta counts, so a fast scroll still moves one step per
        // frame; the result is then clamped to 1..4.
        this.trackPixelHeight = this.trackPixelHeight + Math.Sign(delta);

        if (this.trackPixelHeight > 4)
            this.trackPixelHeight = 4;
        if (this.trackPixelHeight < 1)
            this.trackPixelHeight = 1;

        this.Zoom = OrtographicSizeForTrackWidth(this.trackPixelHeight.Value);
        this.CameraPosition = this.PixelPerfectPosition(this.CameraPosition);
    }

    /*
     * Position will be aligned to maintain alignment of tracks
     */
    private Vector3 PixelPerfectPosition(Vector3 position)
    {
        float z = position.z;
        float x = position.x;

        // Truncates, so a size between two steps uses the grid of the smaller height.
        int trackWidth = (int) TrackPixelHeight(this.mainCamera.orthographicSize);

        switch (trackWidth)
        {
            case 1:
                x = Align(x, 8, 2);
                z = Align(z, 8, 2);
                break;
            case 2:
                x = Align(x, 4, 0);
                z = Align(z, 4, 0);
                break;
            case 3:
                x = Align(x, 8, 6);
                z = Align(z, 8, 4);
                break;
            case 4:
                x = Align(x, 2, 1);
                z = Align(z, 2, 0);
                break;
            default:
                x = Align(x, trackWidth, trackWidth / 2);
                z = Align(z, trackWidth, trackWidth / 2);
                break;
        }

        return new Vector3(x, position.y, z);
    }

    private static float PixelPerfectZoom(float orthographicSize)
    {
        float trackPixels = TrackPixelHeight(orthographicSize);
        int rounded = (int)Math.Round(trackPixels);
        return OrtographicSizeForTrackWidth(rounded);
    }

    /// <summary>
    /// Floors x onto the grid offset + k * step, e.g. Align(13, 8, 2): (13 - 2) / 8 = 1.375,
    /// floored to 1, giving 8 + 2 = 10.
    /// </summary>
    private static float Align(float x, int step, int offset)
    {
        x -= offset;
        x /= step;
        int steps = (int)Math.Floor(x);
        return steps * step + offset;
    }

    private static float OrtographicSizeForTrackWidth(int trackWidth)
    {
        // Inverse of TrackPixelHeight, e.g. with a 1080-pixel screen a width of 2 gives 1080 * 8 /
        // 2 / 2 = 2160.
        return Screen.height * 8f / 2f / trackWidth;
    }

    private static float TrackPixelHeight(float orthographicSize)
    {
        // With a 1080-pixel screen and orthographic size 1080 this gives 4, the largest zoom step.
        return Screen.height * 8f / 2f / orthographicSize;
    }

    [Serializable]
    public class SavedBoardCamera
    {
        private readonly float x;
        private readonly float y;
        private readonly float z;
        private readonly float zoom;

        public SavedBoardCamera(BoardCamera boardCamera)
        {
            this.x = boardCamera.CameraPosition.x;
            this.y = boardCamera.CameraPosition.y;
            this.z = boardCamera.CameraPosition.z;
            this.zoom = boardCamera.Zoom;
        }

        public void Load(BoardCamera boardCamera)
        {
            boardCamera.CameraPosition = new Vector3(x, y, z);
            boardCamera.Zoom = zoom;
            boardCamera.trackPixelHeight = null;
        }
    }
}

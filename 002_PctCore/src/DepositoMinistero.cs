using PctCore;

namespace GK2Coop {
}
